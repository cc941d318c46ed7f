using System;
using System.Linq;
using System.ServiceModel;

using CleanMyPC.Common;
using CleanMyPC.Common.TrackingDataManager;

namespace CleanMyPCService.WCFServices.CmpDataFiles
{
    [ServiceBehavior( InstanceContextMode = InstanceContextMode.Single )]
    public class CmpDataFilesService : ICmpDataFilesService
    {
        public CmpDataFilesService()
        {
        }
        #region ICmpDataFilesService Members

        public byte[] GetCleanMyPCDataFileContent( string fileName )
        {
            return null;
        }

        public void SaveCleanMyPCDataFileContent( string fileName, byte[] content )
        {
        }
        #endregion
    }



}
