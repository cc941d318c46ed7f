using System;
using System.IO;

namespace Common
{
    public enum SystemDiskInfoType { DiskTotalSize, DiskFreeSpaceForUser }

    public static class SystemProfiler
    {
        public enum OS { WinXP, Vista, Win7, Win8, Win81, Win10 }

        public static OS OsVersion
        {
            get
            {
                Version version = Environment.OSVersion.Version;
                if (version.Major >= 10)
                    return OS.Win10;
                if (version.Major < 6)
                    return OS.WinXP;
                return (OS)Math.Min(version.Minor + 1, (int)OS.Win81);
            }
        }

        // the root drive where the host has no system folder
        internal static string SystemDrive
        {
            get
            {
                string root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System));
                return String.IsNullOrEmpty(root) ? Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory) : root;
            }
        }

        public static long GetSystemDiskInfo(SystemDiskInfoType infoType)
        {
            DriveInfo drive = new DriveInfo(SystemDrive);
            return infoType == SystemDiskInfoType.DiskTotalSize ? drive.TotalSize : drive.AvailableFreeSpace;
        }
    }
}
