using System;
using System.Collections.Generic;
using System.Xml.Linq;
using Common;
using Microsoft.Win32;

namespace SearchHelper.StartupManager
{
    public class StartupGroupedElement
    {
        public string FilePath { get; set; }
        public string Value { get; set; }
        public List<string> Elements { get; } = new List<string>();
    }

    public class StartupManager
    {
        private string pathToXml;

        public List<StartupGroupedElement> Elements { get; private set; } = new List<StartupGroupedElement>();

        public StartupManager(string pathToXml)
        {
            this.pathToXml = pathToXml;
        }

        // reads the autorun locations that the XML lists, each from the lowest OS it applies to
        public void LoadForService(bool ignoreOSVersion)
        {
            List<StartupGroupedElement> elements = new List<StartupGroupedElement>();
            foreach (XElement location in XDocument.Load(pathToXml).Root.Elements("Location"))
            {
                SystemProfiler.OS lowestOS = (SystemProfiler.OS)Enum.Parse(typeof(SystemProfiler.OS), (string)location.Attribute("LowestOS"));
                if (!ignoreOSVersion && lowestOS > SystemProfiler.OsVersion)
                    continue;
                RegistryKey hive = (string)location.Attribute("Hive") == "HKLM" ? Registry.LocalMachine : Registry.CurrentUser;
                using (RegistryKey key = hive.OpenSubKey((string)location.Attribute("Key")))
                {
                    if (key == null)
                        continue;
                    foreach (string name in key.GetValueNames())
                    {
                        string filePath = GetFilePath(Convert.ToString(key.GetValue(name)));
                        StartupGroupedElement group = elements.Find(element => element.FilePath == filePath);
                        if (group == null)
                            elements.Add(group = new StartupGroupedElement() { FilePath = filePath, Value = name });
                        group.Elements.Add(key.Name + "\\" + name);
                    }
                }
            }
            Elements = elements;
        }

        // the program of a command line: quoted, or up to the first space
        private static string GetFilePath(string command)
        {
            command = command.Trim();
            if (command.StartsWith("\""))
            {
                int end = command.IndexOf('"', 1);
                return end < 0 ? command.Substring(1) : command.Substring(1, end - 1);
            }
            int space = command.IndexOf(' ');
            return space < 0 ? command : command.Substring(0, space);
        }
    }
}
