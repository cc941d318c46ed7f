using System.Linq;
using System.Threading;
using Common.Wcf;
using CleanMyPCService.WCFServices.CmpDataFiles;
using Xunit;

namespace CleanMyPCService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void StartedServiceServesDataFilesOverNetTcp()
        {
            using (new RunningService())
            {
                ICmpDataFilesService client = TestEnvironment.Connect<ICmpDataFilesService>(WCFServiceName.CmpDataFiles, "");
                byte[] content = { 0, 1, 2, 255, 10 };
                client.SaveCleanMyPCDataFileContent("test.dat", content);
                Assert.Equal(content, client.GetCleanMyPCDataFileContent("test.dat"));
                Assert.Null(client.GetCleanMyPCDataFileContent("missing.dat"));
            }
        }
    }
}
