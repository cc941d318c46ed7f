using System.IO;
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

                // a name with a folder in it reaches only the data folder
                string outside = Path.Combine(TestEnvironment.NewFolder(), "outside.dat");
                client.SaveCleanMyPCDataFileContent(outside, content);
                Assert.False(File.Exists(outside));
                File.WriteAllBytes(outside, new byte[] { 7 });
                Assert.Equal(content, client.GetCleanMyPCDataFileContent(outside));
                File.Delete(Path.Combine(TestEnvironment.DataFolder, "outside.dat"));
            }
        }
    }
}
