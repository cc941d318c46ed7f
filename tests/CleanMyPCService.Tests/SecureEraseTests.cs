using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Common.FileRemover;
using Common.Wcf;
using CleanMyPCService.WCFServices.SecureErase;
using Xunit;

namespace CleanMyPCService.Tests
{
    public class EraseWindow : RecordingWindow, ISecureEraseAppService
    {
        public void ReportCannotEraseFiles(string[] paths, bool accessDenied) { Add("ReportCannotEraseFiles " + string.Join(",", paths) + " " + accessDenied); }
        public void ReportFilesChangingFinished(long currentSize) { Add("ReportFilesChangingFinished " + currentSize); }
        public void ProgressChanged(double currentProgress) { Add("ProgressChanged " + currentProgress); }
        public void CleanFinished(long cleanedSize, int numberOfCleanedItems, bool limitationDenied, bool securityDenied) { Add("CleanFinished " + cleanedSize + " " + numberOfCleanedItems + " " + limitationDenied + " " + securityDenied); }
        public void ExecuteCommand(int command) { Add("ExecuteCommand " + command); }
    }

    public class SecureEraseTests
    {
        private static ISecureEraseNTService OpenEraseWindow(ISecureEraseStarterService starter, EraseWindow window)
        {
            Assert.True(starter.StartEraseService("user", "window1"));
            ISecureEraseNTService client = TestEnvironment.Connect<ISecureEraseNTService>(WCFServiceName.SecureEraseNTService, "window1", window);
            Assert.True(client.RegisterWindow());
            return client;
        }

        private static string NewFile(string folder, string name, int size)
        {
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, Enumerable.Repeat((byte)'A', size).ToArray());
            return path;
        }

        [Fact]
        public void EraseServiceOverwritesAndDeletesTheChosenFiles()
        {
            string folder = TestEnvironment.NewFolder();
            string first = NewFile(folder, "first.txt", 100);
            string second = NewFile(folder, "second.txt", 200);
            string subfolder = Directory.CreateDirectory(Path.Combine(folder, "sub")).FullName;
            NewFile(subfolder, "a.txt", 50);
            NewFile(subfolder, "b.txt", 50);
            string missing = Path.Combine(folder, "missing.txt");
            string firstLink = Path.Combine(TestEnvironment.NewFolder(), "first-link");
            Process.Start("ln", first + " " + firstLink).WaitForExit();

            using (new RunningService())
            {
                ISecureEraseStarterService starter = TestEnvironment.Connect<ISecureEraseStarterService>(WCFServiceName.SecureEraseStarter, "");
                EraseWindow window = new EraseWindow();
                ISecureEraseNTService client = OpenEraseWindow(starter, window);
                Assert.True(client.AddFilesOrDirectoriesToDelete(new[] { first, second, subfolder, missing }));
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("ReportFilesChangingFinished 400")));
                Assert.True(window.Received("ReportCannotEraseFiles " + missing + " False"));

                client.EraseFiles(-1);
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("CleanFinished 400 3 False False")));
                Assert.Empty(Directory.GetFileSystemEntries(folder));
                Assert.NotEqual(Enumerable.Repeat((byte)'A', 100), File.ReadAllBytes(firstLink));

                starter.ExecuteCustomAction("user", "window1", 7);
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("ExecuteCommand 7")));
                starter.CloseEraseService("user", "window1");
            }
        }

        [Fact]
        public void DeleteListForbidsMissingPathsDriveRootsAndFilesThatCannotBeWritten()
        {
            string folder = TestEnvironment.NewFolder();
            string file = NewFile(folder, "file.txt", 10);
            string locked = NewFile(folder, "locked.txt", 20);
            string missing = Path.Combine(folder, "missing.txt");
            Process.Start("chattr", "+i " + locked).WaitForExit();
            try
            {
                DeleteList deleteList = new DeleteList();
                deleteList.AddRange(new[] { missing, "/", locked, file });
                deleteList.AnalyzeNewItems();
                Assert.Equal(new[] { missing, "/" }, deleteList.Forbidden);
                Assert.Equal(new[] { locked }, deleteList.ForbiddenAccessDenied);
                Assert.Equal(new[] { file }, deleteList.ToDelete.Keys);
                Assert.Equal(10, deleteList.TotalSize);

                deleteList.RemoveRange(new[] { file });
                deleteList.Analyze();
                Assert.Empty(deleteList.ToDelete);
                Assert.Equal(new[] { missing, "/" }, deleteList.Forbidden);
            }
            finally
            {
                Process.Start("chattr", "-i " + locked).WaitForExit();
            }
        }

        [Fact]
        public void EraseSkipsWhatExceedsTheAvailableSize()
        {
            string folder = TestEnvironment.NewFolder();
            string small = NewFile(folder, "small.txt", 100);
            string big = NewFile(folder, "big.txt", 300);
            SecureEraseStarterService starter = new SecureEraseStarterService();
            EraseWindow window = new EraseWindow();
            ISecureEraseNTService client = OpenEraseWindow(starter, window);
            client.AddFilesOrDirectoriesToDelete(new[] { small, big });
            Assert.True(TestEnvironment.WaitUntil(() => window.Received("ReportFilesChangingFinished 400")));
            client.EraseFiles(200);
            Assert.True(TestEnvironment.WaitUntil(() => window.Received("CleanFinished 100 1 True False")));
            Assert.Equal(new[] { big }, Directory.GetFiles(folder));
            starter.CloseEraseService("user", "window1");
        }

        [Fact]
        public void PausedEraseWaitsForResume()
        {
            string file = NewFile(TestEnvironment.NewFolder(), "file.txt", 1000);
            SecureEraseStarterService starter = new SecureEraseStarterService();
            EraseWindow window = new EraseWindow();
            ISecureEraseNTService client = OpenEraseWindow(starter, window);
            client.AddFilesOrDirectoriesToDelete(new[] { file });
            Assert.True(TestEnvironment.WaitUntil(() => window.Received("ReportFilesChangingFinished 1000")));
            client.PauseErase();
            client.EraseFiles(-1);
            Thread.Sleep(1500);
            Assert.True(File.Exists(file));
            client.ResumeErase();
            Assert.True(TestEnvironment.WaitUntil(() => window.Received("CleanFinished 1000 1 False False")));
            Assert.False(File.Exists(file));
            starter.CloseEraseService("user", "window1");
        }

        [Fact]
        public void DropAgentStartsOncePerSessionAndNotWhenTheSettingIsOff()
        {
            int before = TestEnvironment.ClientLines().Length;
            using (TestEnvironment.UseSettings("<EnableSecureEraseDropAgent>true</EnableSecureEraseDropAgent>"))
            {
                SecureEraseStarterService.StartOrStopEraseDropAgent(101);
                SecureEraseStarterService.StartOrStopEraseDropAgent(101);
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Length == before + 2));
            }
            using (TestEnvironment.UseSettings("<EnableSecureEraseDropAgent>false</EnableSecureEraseDropAgent>"))
            {
                SecureEraseStarterService.StartOrStopEraseDropAgent(101);
                SecureEraseStarterService.StartOrStopEraseDropAgent(102);
            }
            Thread.Sleep(1500);
            Assert.Equal(new[] { "CleanMyPCSystemInterop -InitAllAccess", "DragAgent" },
                TestEnvironment.ClientLines().Skip(before).Select(line => line.Trim()).OrderBy(line => line, System.StringComparer.Ordinal));
        }
    }
}
