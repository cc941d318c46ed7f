using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace CleanMyPC.Common
{
    public class UserSettings
    {
        private static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings.xml");
        private static UserSettings current;

        public static UserSettings Current
        {
            get
            {
                if (current == null)
                {
                    UserSettings settings = new UserSettings();
                    settings.Refresh();
                    current = settings;
                }
                return current;
            }
        }

        public static string PathToXmlAutorun
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Autorun.xml"); }
        }

        // bytes; 0 turns the trash monitor off
        public long AdvancedRecycleMonitorSize { get; set; } = 1024L * 1024 * 1024;
        public int AdvancedSecureEraseLevel { get; set; } = 1;
        public bool EnableSecureEraseDropAgent { get; set; }
        public DateTime LastScanDate { get; set; }
        public ScanStatistics LastTimeScanned { get; set; } = new ScanStatistics();

        public void Refresh()
        {
            UserSettings stored = new UserSettings();
            if (File.Exists(path))
                using (FileStream stream = File.OpenRead(path))
                    stored = (UserSettings)new XmlSerializer(typeof(UserSettings)).Deserialize(stream);
            AdvancedRecycleMonitorSize = stored.AdvancedRecycleMonitorSize;
            AdvancedSecureEraseLevel = stored.AdvancedSecureEraseLevel;
            EnableSecureEraseDropAgent = stored.EnableSecureEraseDropAgent;
            LastScanDate = stored.LastScanDate;
            LastTimeScanned = stored.LastTimeScanned;
        }
    }

    public class ScanStatistics : List<ScanStatistic>
    {
        public ScanStatistic FindByName(string userName)
        {
            return Find(statistic => statistic.Name == userName);
        }
    }

    public class ScanStatistic
    {
        public string Name { get; set; }
        public long FoundSize { get; set; }

        public override string ToString()
        {
            return Name + ": " + FoundSize;
        }
    }
}
