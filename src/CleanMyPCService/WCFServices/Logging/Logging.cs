/*
 * Declares a WCF contract with two one-way logging calls, so callers do not wait for the service
 * to process them.
 */
using CleanMyPC.Common;
using CleanMyPCService;
using System.ServiceModel;

namespace CleanMyPCService.WCFServices.Logging
{
    [ServiceContract]
    internal interface ILoggingService
    {
        [OperationContract(IsOneWay = true)]
        void SendMassegeInPostData(string url, string postData);

        [OperationContract(IsOneWay = true)]
        void Log(string postData);
    }
}
