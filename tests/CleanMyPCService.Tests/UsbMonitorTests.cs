using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using Common;
using Common.Wcf;
using CleanMyPCService.WCFServices.UsbMonitor;
using SearchHelper;
using Xunit;

namespace CleanMyPCService.Tests
{
    public class UsbWindow : RecordingWindow, IUsbMonitorAppService
    {
        public void ProgressChanged(double currentProgress) { Add("ProgressChanged " + currentProgress); }
        public void CleanFinished(long cleanedSize, int numberOfCleanedItems, bool limitationDenied, bool securityDenied) { Add("CleanFinished " + cleanedSize + " " + numberOfCleanedItems + " " + limitationDenied + " " + securityDenied); }
        public void CloseWindow() { Add("CloseWindow"); }
    }

    public class UsbMonitorTests
    {
        // a drive laid out elsewhere, with these files in its $RECYCLE.BIN
        private static string NewDrive(params int[] trashFileSizes)
        {
            string drive = TestEnvironment.NewFolder();
            string trash = Directory.CreateDirectory(Path.Combine(drive, "$RECYCLE.BIN")).FullName;
            for (int i = 0; i < trashFileSizes.Length; i++)
                File.WriteAllBytes(Path.Combine(trash, "$R" + i + ".txt"), new byte[trashFileSizes[i]]);
            return drive;
        }

        private static void ClearMediaFolder()
        {
            if (Directory.Exists(TestEnvironment.MediaFolder))
                Directory.Delete(TestEnvironment.MediaFolder, true);
            Directory.CreateDirectory(TestEnvironment.MediaFolder);
        }

        private static string PlugIn(string drive, string name)
        {
            string mounted = Path.Combine(TestEnvironment.MediaFolder, name);
            Directory.Move(drive, mounted);
            return mounted;
        }

        [Fact]
        public void PluggedInDriveWithTrashIsCleanedAndCanBeIgnored()
        {
            ClearMediaFolder();
            File.Delete(Path.Combine(TestEnvironment.DataFolder, "UserLists.xml"));
            UserLists.Current.FlashList.Clear();
            using (new RunningService())
            {
                // two drives plugged in together: each window registers and cleans its own
                string mounted = PlugIn(NewDrive(100, 200), "usbstick");
                string other = PlugIn(NewDrive(400), "otherstick");
                Assert.True(TestEnvironment.WaitUntil(() => TestEnvironment.ClientLines().Contains(@"CleanMyPC UsbMount; USBSTOR\usbstick; 300")
                    && TestEnvironment.ClientLines().Contains(@"CleanMyPC UsbMount; USBSTOR\otherstick; 400")));

                UsbWindow window = new UsbWindow();
                UsbWindow otherWindow = new UsbWindow();
                IUsbMonitorNTService client = TestEnvironment.Connect<IUsbMonitorNTService>(WCFServiceName.UsbMonitor, "USBSTOR_usbstick", window);
                IUsbMonitorNTService otherClient = TestEnvironment.Connect<IUsbMonitorNTService>(WCFServiceName.UsbMonitor, "USBSTOR_otherstick", otherWindow);
                Assert.True(client.RegisterWindow());
                Assert.True(otherClient.RegisterWindow());
                client.CleanTrashes(-1);
                otherClient.CleanTrashes(-1);
                Assert.True(TestEnvironment.WaitUntil(() => window.Received("CleanFinished 300 2 False False") && otherWindow.Received("CleanFinished 400 1 False False")));
                Assert.Empty(Directory.GetFiles(Path.Combine(mounted, "$RECYCLE.BIN")));
                Assert.Empty(Directory.GetFiles(Path.Combine(other, "$RECYCLE.BIN")));
                otherClient.CancelCleanTrashes();
                Directory.Delete(other, true);

                client.AddToIgnoreList();
                client.CancelCleanTrashes();
                Directory.Delete(mounted, true);
                PlugIn(NewDrive(100), "usbstick");
                Thread.Sleep(2000);
                Assert.Single(TestEnvironment.ClientLines(), line => line.StartsWith(@"CleanMyPC UsbMount; USBSTOR\usbstick"));
                Directory.Delete(mounted, true);
            }
            File.Delete(Path.Combine(TestEnvironment.DataFolder, "UserLists.xml"));
            UserLists.Current.FlashList.Clear();
        }

        [Fact]
        public void DriveWithoutTrashStartsNothing()
        {
            ClearMediaFolder();
            using (new RunningService())
            {
                string mounted = PlugIn(NewDrive(), "emptystick");
                Thread.Sleep(2000);
                Assert.DoesNotContain(TestEnvironment.ClientLines(), line => line.StartsWith("CleanMyPC UsbMount"));
                Directory.Delete(mounted, true);
            }
        }

        [Fact]
        public void CleanSkipsWhatExceedsTheAvailableSize()
        {
            string drive = NewDrive(100, 200);
            DeviceCleaner cleaner = new DeviceCleaner();
            string finished = null;
            cleaner.CleanFinished = (cleanedSize, count, limitationDenied, securityDenied) => finished = cleanedSize + " " + count + " " + limitationDenied + " " + securityDenied;
            cleaner.StartScan(drive, true);
            Assert.Equal(300, cleaner.TrashSize);
            cleaner.StartClean(150);
            Assert.True(TestEnvironment.WaitUntil(() => finished != null));
            Assert.Equal("100 1 True False", finished);
            Assert.Single(Directory.GetFiles(Path.Combine(drive, "$RECYCLE.BIN")));
        }
    }
}
