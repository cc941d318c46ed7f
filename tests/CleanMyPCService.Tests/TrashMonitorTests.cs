using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Common.Wcf;
using CleanMyPCService.WCFServices.TrashMonitor;
using Xunit;

namespace CleanMyPCService.Tests
{
    public class TrashWindow : RecordingWindow, ITrashMonitorAppService
    {
        public void UpdateSize(long currentSize) { Add("UpdateSize " + currentSize); }
        public void CloseWindow() { Add("CloseWindow"); }
        public void ProgressChanged(double currentProgress) { Add("ProgressChanged " + currentProgress); }
        public void CleanFinished(long cleanedSize, bool limitationDenied, bool securityDenied) { Add("CleanFinished " + cleanedSize + " " + limitationDenied + " " + securityDenied); }
    }

    public class TrashMonitorTests
    {
        private static string UseNewRecycleBin()
        {
            string bin = TestEnvironment.NewFolder();
            CleanMyPCWacther.recycles = new List<string>() { bin };
            return bin;
        }

        [Fact]
        public void TrashOverTheLimitStartsCleanMyPCAndTheWindowCleansIt()
        {
            string bin = UseNewRecycleBin();
            using (TestEnvironment.UseSettings("<AdvancedRecycleMonitorSize>1000</AdvancedRecycleMonitorSize>"))
            using (new RunningService())
            {
                TestEnvironment.MoveInFile(bin, "first.txt", 600);
                string folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.NewFolder(), "folder")).FullName;
                TestEnvironment.MoveInFile(folder, "second.txt", 700);
                Directory.Move(folder, Path.Combine(bin, "folder"));
                TestEnvironment.MoveInFile(bin, "third.txt", 500);
                // Mono raises the watcher's events on several threads at once: once all is counted, the recycle detector's timer reports it
                Assert.True(TestEnvironment.WaitUntil(() => CleanMyPCWacther.TrashSize == 1800));
                ((Timer)typeof(RecycleDetector).GetField("timer", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Change(0, Timeout.Infinite);
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Contains("CleanMyPC TrashMonitor; 1800")));

                TrashWindow window = new TrashWindow();
                ITrashMonitorNTService client = TestEnvironment.Connect<ITrashMonitorNTService>(WCFServiceName.TrashMonitor, "", window);
                client.RegisterWindow();
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("UpdateSize 1800")));
                client.CleanTrashes(-1);
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("CleanFinished 1800 False False")));
                Assert.Contains("ProgressChanged 100", window.Calls);
                Assert.Empty(Directory.GetFileSystemEntries(bin));

                Assert.True(TestEnvironment.WaitUntil(() => !CleanMyPCWacther.cleaningInProgress));
                TestEnvironment.MoveInFile(bin, "again.txt", 1100);
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Contains("CleanMyPC TrashMonitor; 1100")));
            }
        }

        [Fact]
        public void TrashBackUnderTheLimitClosesTheWindow()
        {
            string bin = UseNewRecycleBin();
            using (TestEnvironment.UseSettings("<AdvancedRecycleMonitorSize>1000</AdvancedRecycleMonitorSize>"))
            using (new RunningService())
            {
                CleanMyPCWacther.RecycleBinTimerElapsed = true;
                string big = TestEnvironment.MoveInFile(bin, "big.txt", 1500);
                TrashWindow window = new TrashWindow();
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Contains("CleanMyPC TrashMonitor; 1500")));
                TestEnvironment.Connect<ITrashMonitorNTService>(WCFServiceName.TrashMonitor, "", window).RegisterWindow();
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("UpdateSize 1500")));

                File.Delete(big);
                Assert.True(TestEnvironment.WaitUntil(() => CleanMyPCWacther.TrashSize == 0));
                TestEnvironment.MoveInFile(bin, "small.txt", 10);
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("CloseWindow")));
            }
        }

        [Fact]
        public void CleanSkipsWhatExceedsTheAvailableSize()
        {
            string bin = UseNewRecycleBin();
            File.WriteAllBytes(Path.Combine(bin, "a.txt"), new byte[600]);
            File.WriteAllBytes(Path.Combine(bin, "b.txt"), new byte[600]);
            Assert.Equal("600 True False", Clean(700));
            Assert.Single(Directory.GetFiles(bin));
        }

        [Fact]
        public void CleanReportsAFileThatCannotBeDeleted()
        {
            string bin = UseNewRecycleBin();
            File.WriteAllBytes(Path.Combine(bin, "a.txt"), new byte[600]);
            string locked = Path.Combine(bin, "locked.txt");
            File.WriteAllBytes(locked, new byte[300]);
            Process.Start("chattr", "+i " + locked).WaitForExit();
            try
            {
                Assert.Equal("600 False True", Clean(-1));
                Assert.Equal(new[] { locked }, Directory.GetFiles(bin));
            }
            finally
            {
                Process.Start("chattr", "-i " + locked).WaitForExit();
            }
        }

        private static string Clean(long availableSize)
        {
            string finished = null;
            CleanMyPCWacther.RefreshTrashSize();
            CleanMyPCWacther.CleanFinished = (cleanedSize, limitationDenied, securityDenied) => finished = cleanedSize + " " + limitationDenied + " " + securityDenied;
            CleanMyPCWacther.StartClean(availableSize);
            TestEnvironment.WaitUntil(() => finished != null && !CleanMyPCWacther.cleaningInProgress);
            CleanMyPCWacther.recycles = new List<string>();
            CleanMyPCWacther.RefreshTrashSize();
            return finished;
        }
    }
}
