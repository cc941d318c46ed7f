// Stand-in for Windows' USB device notifications and the WMI drive lookup.
// Each folder that appears under the media folder (app.config setting UsbMediaFolder) is a plugged-in
// USB drive with PnP id USBSTOR\<folder name>; its removal is the drive's removal.
using System;
using System.Configuration;
using System.IO;

namespace CleanMyPCService
{
    public class UsbDrives
    {
        private const string PnpIdPrefix = @"USBSTOR\";

        public static string MediaFolder = ConfigurationManager.AppSettings["UsbMediaFolder"];

        private FileSystemWatcher watcher;

        public event Action<string> DriveArrived;
        public event Action<string> DriveRemoved;

        public void Start()
        {
            Directory.CreateDirectory(MediaFolder);
            watcher = new FileSystemWatcher(MediaFolder) { NotifyFilter = NotifyFilters.DirectoryName };
            watcher.Created += (sender, e) => DriveArrived?.Invoke(PnpIdPrefix + e.Name);
            watcher.Deleted += (sender, e) => DriveRemoved?.Invoke(PnpIdPrefix + e.Name);
            watcher.EnableRaisingEvents = true;
        }

        public void Stop()
        {
            watcher.Dispose();
        }

        // { display name, drive root } of a plugged-in drive, or null
        public static string[] FindDrive(string pnpId)
        {
            if (!pnpId.StartsWith(PnpIdPrefix))
                return null;
            string name = pnpId.Substring(PnpIdPrefix.Length);
            string root = Path.Combine(MediaFolder, name);
            return Directory.Exists(root) ? new[] { name, root } : null;
        }
    }
}
