using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Common;

namespace SearchHelper
{
    public class DeviceCleaner
    {
        private static readonly string[] trashFolderNames = { "$RECYCLE.BIN", "RECYCLER", ".Trashes" };

        private Thread scanThread;
        private Thread cleanThread;

        public List<string> CleanTrashes { get; } = new List<string>();
        public long TrashSize { get; private set; }

        public event System.Action<DeviceCleaner> ScanComplete;
        public System.Action<double> CleanProgressChanged;
        public System.Action<long, int, bool, bool> CleanFinished;

        // { display name, drive root } of the drive with this PnP id, or null
        public static string[] GetRemovedDriverLoaded(string pnpId)
        {
            return CleanMyPCService.UsbDrives.FindDrive(pnpId);
        }

        public void StartScan(string drive, bool isBlocking)
        {
            if (isBlocking)
                Scan(drive);
            else
            {
                scanThread = new Thread(() => Scan(drive)) { IsBackground = true, Name = "CMS: Scanning device" };
                scanThread.Start();
            }
        }

        public void StopScan()
        {
            scanThread?.Abort();
        }

        private void Scan(string drive)
        {
            CleanTrashes.Clear();
            TrashSize = 0;
            foreach (DirectoryInfo folder in new DirectoryInfo(drive).GetDirectories())
            {
                if (trashFolderNames.Contains(folder.Name, StringComparer.OrdinalIgnoreCase) && folder.EnumerateFileSystemInfos().Any())
                {
                    CleanTrashes.Add(folder.FullName);
                    TrashSize += GetSize(folder);
                }
            }
            ScanComplete?.Invoke(this);
        }

        private static long GetSize(FileSystemInfo entry)
        {
            DirectoryInfo folder = entry as DirectoryInfo;
            if (folder == null)
                return ((FileInfo)entry).Length;
            // skips the folders it cannot read, as CleanMyPCWacther counts the recycle bins
            long size = 0;
            FileIOHelper.FindAllFileSystemEntries(folder, "*", folders => { }, files => size += files.Sum(file => file.Length), false, false);
            return size;
        }

        // deletes the trash folders' content as CleanMyPCWacther.StartClean does
        public void StartClean(long availableSize)
        {
            cleanThread = new Thread(() =>
            {
                bool limitationDenied = false;
                bool securityDenied = false;
                long cleanedSize = 0;
                long iteratedSize = 0;
                int count = 0;
                foreach (FileSystemInfo item in CleanTrashes.SelectMany(trash => new DirectoryInfo(trash).GetFileSystemInfos()))
                {
                    long size = GetSize(item);
                    iteratedSize += size;
                    if (availableSize >= 0 && size > availableSize)
                        limitationDenied = true;
                    else if (item is DirectoryInfo ? FileIOHelper.DeleteDirectory(item.FullName, true) : FileIOHelper.DeleteFile(item.FullName))
                    {
                        availableSize -= size;
                        cleanedSize += size;
                        count++;
                    }
                    else
                        securityDenied = true;
                    CleanProgressChanged?.Invoke(TrashSize > 0 ? iteratedSize * 95d / TrashSize : 95d);
                }
                CleanProgressChanged?.Invoke(100.0);
                CleanFinished?.Invoke(cleanedSize, count, limitationDenied, securityDenied);
            }) { IsBackground = true, Name = "CMS: Cleaning device" };
            cleanThread.Start();
        }

        public void CancelClean()
        {
            cleanThread?.Abort();
        }
    }
}
