using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using CleanMyPCService.ReminderWatchers;
using Microsoft.Win32;
using Xunit;

namespace CleanMyPCService.Tests
{
    public class ReminderWatcherTests
    {
        private static bool Reminded(string arguments)
        {
            return TestEnvironment.ClientLines().Contains("ReminderSystem " + arguments);
        }

        private static string LastScanOfThisUser(long foundSize)
        {
            return "<LastScanDate>2026-01-02T03:04:05</LastScanDate><LastTimeScanned><ScanStatistic><Name>" + Environment.UserName
                + "</Name><FoundSize>" + foundSize + "</FoundSize></ScanStatistic></LastTimeScanned>";
        }

        [Fact]
        public void ClosedBrowserIsReported()
        {
            File.Delete(TestEnvironment.ClientsLog);
            string chrome = Path.Combine(TestEnvironment.NewFolder(), "chrome");
            File.Copy("/bin/sleep", chrome);
            Process.Start("chmod", "+x " + chrome).WaitForExit();
            Process browser = Process.Start(chrome, "60");
            BrowsersWatcher watcher = new BrowsersWatcher();
            watcher.Start();
            Thread.Sleep(2000);
            browser.Kill();
            browser.WaitForExit();
            watcher.Start();
            Assert.True(TestEnvironment.WaitUntil(() => Reminded("ChangesOnBrowserStats Chrome")));
            watcher.Stop();
        }

        [Fact]
        public void NewAutorunEntryIsReportedButNotOnTheFirstRead()
        {
            File.Delete(TestEnvironment.ClientsLog);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
            {
                run.SetValue("OldApp", "/opt/oldapp/oldapp");
                AutorunWatcher watcher = new AutorunWatcher();
                watcher.Start();
                Thread.Sleep(32000);
                run.SetValue("NewApp", "\"/opt/newapp/newapp\" --tray");
                Assert.True(TestEnvironment.WaitUntil(() => Reminded("ChangesOnAutorun NewApp /opt/newapp/newapp"), 40));
                watcher.Stop();
                Assert.DoesNotContain(TestEnvironment.ClientLines(), line => line.Contains("OldApp"));
                run.DeleteValue("OldApp");
                run.DeleteValue("NewApp");
            }
        }

        [Fact]
        public void FilesDeletedIntoARecycleBinAreReported()
        {
            string bin = TestEnvironment.NewFolder();
            CleanMyPCWacther.recycles = new List<string>() { bin };
            using (new RunningService())
            {
                TestEnvironment.MoveInFile(bin, "$I123456.txt", 10);
                TestEnvironment.MoveInFile(bin, "$r123456.txt", 10);
                Assert.True(TestEnvironment.WaitUntil(() => Reminded("Recycled 1")));
            }
        }

        [Fact]
        public void RecycledFilesAreNotReportedWhileTheTrashMonitorWindowIsOpen()
        {
            string bin = TestEnvironment.NewFolder();
            CleanMyPCWacther.recycles = new List<string>() { bin };
            using (TestEnvironment.UseSettings("<AdvancedRecycleMonitorSize>100</AdvancedRecycleMonitorSize>"))
            using (new RunningService())
            {
                CleanMyPCWacther.RecycleBinTimerElapsed = true;
                TestEnvironment.MoveInFile(bin, "$I123456.txt", 10);
                TestEnvironment.MoveInFile(bin, "$r123456.txt", 1000);
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Contains("CleanMyPC TrashMonitor; 1000")));
                Thread.Sleep(4000);
                Assert.DoesNotContain(TestEnvironment.ClientLines(), line => line.StartsWith("ReminderSystem Recycled"));
            }
        }

        [Fact]
        public void RegistryErrorsOverAHundredAreReportedAndClearedBetweenScans()
        {
            File.Delete(TestEnvironment.ClientsLog);
            string missingFolder = Path.Combine(TestEnvironment.NewFolder(), "missing");
            using (RegistryKey sharedDlls = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs"))
            {
                for (int i = 0; i < 101; i++)
                    sharedDlls.SetValue(Path.Combine(missingFolder, i + ".dll"), 1);
                RegistryErrorsWatcher watcher = new RegistryErrorsWatcher();
                watcher.Start();
                TestEnvironment.FireTimer(watcher);
                Assert.True(TestEnvironment.WaitUntil(() => Reminded("RegistryErrors 101"), 30));
                TestEnvironment.FireTimer(watcher);
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Length == 2, 30));
                Assert.Equal("ReminderSystem RegistryErrors 101", TestEnvironment.ClientLines()[1]);
                watcher.Stop();
                for (int i = 0; i < 101; i++)
                    sharedDlls.DeleteValue(Path.Combine(missingFolder, i + ".dll"));
            }
        }

        [Fact]
        public void RegularCleanIsRemindedAfterThreeHours()
        {
            File.Delete(TestEnvironment.ClientsLog);
            using (TestEnvironment.UseSettings(LastScanOfThisUser(5000)))
            {
                RegularCleanWatcher watcher = new RegularCleanWatcher();
                typeof(RegularCleanWatcher).GetField("_dateTime", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(watcher, DateTime.Now.AddHours(-4));
                watcher.Start();
                TestEnvironment.FireTimer(watcher);
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Any(line => line.StartsWith("ReminderSystem SupportFiresPopups True ") && line.EndsWith(" 5000"))));
                watcher.Stop();
            }
        }

        [Fact]
        public void PopupFiresAtStartWhereTheLastScanFoundSomething()
        {
            File.Delete(TestEnvironment.ClientsLog);
            using (TestEnvironment.UseSettings(LastScanOfThisUser(3L * 1024 * 1024 * 1024)))
            {
                PopupFiring popups = new PopupFiring();
                popups.Start();
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Length == 1));
                string[] arguments = TestEnvironment.ClientLines()[0].Split(' ');
                Assert.Equal("SupportFiresPopups SupportFiresPopups", arguments[1] + " " + arguments[2]);
                Assert.Equal(3, int.Parse(arguments[3]) & 3);
                Assert.Equal((3L * 1024 * 1024 * 1024).ToString(), arguments[4]);
                popups.Stop();
            }
        }

        [Fact]
        public void WebCompanionFlagHoldsThePopupOnceAndIsDeleted()
        {
            File.Delete(TestEnvironment.ClientsLog);
            using (RegistryKey webCompanion = Registry.LocalMachine.CreateSubKey(@"Software\WebCompanion"))
            using (TestEnvironment.UseSettings(LastScanOfThisUser(5000)))
            {
                webCompanion.SetValue("CleanMyPC", 1);
                PopupFiring popups = new PopupFiring();
                popups.Start();
                Assert.True(TestEnvironment.WaitUntil(() => webCompanion.GetValue("CleanMyPC") == null));
                Thread.Sleep(1000);
                Assert.Empty(TestEnvironment.ClientLines());
                popups.Stop();
            }
        }
    }
}
