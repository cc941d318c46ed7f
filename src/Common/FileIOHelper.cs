using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common
{
    public static class FileIOHelper
    {
        public static bool IsIgnoredFile(string path)
        {
            return String.Equals(Path.GetFileName(path), "desktop.ini", StringComparison.OrdinalIgnoreCase);
        }

        public static void FindAllFileSystemEntries(DirectoryInfo directory, string pattern, System.Action<IEnumerable<DirectoryInfo>> folders, System.Action<IEnumerable<FileInfo>> files, bool topDirectoryOnly, bool throwOnError)
        {
            DirectoryInfo[] subfolders;
            try
            {
                subfolders = directory.GetDirectories();
                files(directory.GetFiles(pattern));
            }
            catch (Exception) when (!throwOnError)
            {
                return;
            }
            folders(subfolders);
            if (!topDirectoryOnly)
                foreach (DirectoryInfo subfolder in subfolders)
                    FindAllFileSystemEntries(subfolder, pattern, folders, files, false, throwOnError);
        }

        public static bool DeleteFile(string path)
        {
            try
            {
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool DeleteDirectory(string path, bool recursive)
        {
            try
            {
                Directory.Delete(path, recursive);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public static class RecycleCleaner
    {
        public static List<string> GetAllRecyclers()
        {
            return DriveInfo.GetDrives().Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                .Select(drive => Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin")).ToList();
        }
    }
}
