using System;
using System.Collections.Generic;
using System.Linq;

namespace Common.Helpers
{
    public enum KnownBrowsers { Chrome, Firefox, InternetExplorer, Opera, Safari }

    public class BrowserInfo
    {
        private static readonly string[] processNames = { "chrome", "firefox", "iexplore", "opera", "safari" };

        public KnownBrowsers KnownBrowser { get; private set; }
        public string ProcessName { get; private set; }

        public static BrowserInfo GetInfo(KnownBrowsers browser)
        {
            return new BrowserInfo() { KnownBrowser = browser, ProcessName = processNames[(int)browser] };
        }

        public static List<BrowserInfo> GetAllKnownInfos()
        {
            return Enum.GetValues(typeof(KnownBrowsers)).Cast<KnownBrowsers>().Select(GetInfo).ToList();
        }
    }
}
