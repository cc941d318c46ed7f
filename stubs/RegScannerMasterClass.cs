// Stand-in for the registry cleaner engine, too big to rebuild here. It does one real check:
// the values of HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs name files, and each
// that does not exist is an error of the result tree (Common.HelpfulClass.RegistryCleaner).
using System;
using System.IO;
using System.Threading;
using System.Windows.Threading;
using Common;
using Microsoft.Win32;

namespace RegistryCleaner
{
    public class RegScannerMasterClass
    {
        private const string SharedDllsKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\SharedDLLs";

        private volatile bool stopRequested;

        public event Common.Action ScaningCompited;
        public event System.Action<string> ScaningPathChanged;

        // call on the dispatcher thread that owns the result tree
        public RegScannerMasterClass()
        {
            HelpfulClass.RegistryCleaner = new RegistryCleanerNode();
        }

        public void BeginScaningAll()
        {
            stopRequested = false;
            new Thread(ScanSharedDlls) { IsBackground = true, Name = "CMS: Registry scan" }.Start();
        }

        public void StopScaning()
        {
            stopRequested = true;
        }

        private void ScanSharedDlls()
        {
            RegistryCleanerNode root = HelpfulClass.RegistryCleaner;
            RegistryCleanerNode section = new RegistryCleanerNode();
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SharedDllsKey))
            {
                foreach (string path in key == null ? new string[0] : key.GetValueNames())
                {
                    if (stopRequested)
                        return;
                    ScaningPathChanged?.Invoke(path);
                    if (!File.Exists(path))
                        root.Dispatcher.Invoke(DispatcherPriority.Normal, new Common.Action(() =>
                        {
                            if (section.Error.Count == 0)
                                root.Children.Add(section);
                            section.Error.Add(path);
                            root.Error.Add(path);
                        }));
                }
            }
            ScaningCompited?.Invoke();
        }
    }
}
