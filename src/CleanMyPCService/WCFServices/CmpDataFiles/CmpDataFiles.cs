/*
 * Declares a WCF contract for fetching and storing the raw bytes of a named data file; both calls
 * are request-reply.
 */
using CleanMyPC.Common;
using CleanMyPCService;
using System.ServiceModel;

namespace CleanMyPCService.WCFServices.CmpDataFiles
{
    [ServiceContract]
    internal interface ICmpDataFilesService
    {
        [OperationContract]
        byte[] GetCleanMyPCDataFileContent(string fileName);

        [OperationContract]
        void SaveCleanMyPCDataFileContent(string fileName, byte[] content);
    }
}
