/*
 * Reads and writes whole data files in the service's base directory for callers over WCF.
 */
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
            // GetFileName drops any directory part, so "sub\a.xml" resolves to a.xml directly
            // under the base directory. A missing file yields null rather than an exception.
            string path = System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, System.IO.Path.GetFileName( fileName ) );
            return System.IO.File.Exists( path ) ? System.IO.File.ReadAllBytes( path ) : null;
        }

        public void SaveCleanMyPCDataFileContent( string fileName, byte[] content )
        {
            System.IO.File.WriteAllBytes( System.IO.Path.Combine( AppDomain.CurrentDomain.BaseDirectory, System.IO.Path.GetFileName( fileName ) ), content );
        }
        #endregion
    }



}
