using System.IO;
using Microsoft.Win32;

namespace Alvario.Common
{
    public class RegistryHelper
    {
        public long GetHiberfileSize()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Power"))
            {
                if (key == null || !Equals(key.GetValue("HibernateEnabled"), 1))
                    return 0;
            }
            FileInfo hiberfile = new FileInfo(Path.Combine(global::Common.SystemProfiler.SystemDrive, "hiberfil.sys"));
            return hiberfile.Exists ? hiberfile.Length : 0;
        }
    }
}
