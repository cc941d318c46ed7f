using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace Common
{
    public class ListEntry
    {
        public string TreePath { get; set; }
        public string DisplayPath { get; set; }
    }

    public class UserLists
    {
        private static readonly string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserLists.xml");
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(UserLists));
        private static UserLists current;

        public List<ListEntry> FlashList { get; set; } = new List<ListEntry>();

        public static UserLists Current
        {
            get
            {
                if (current == null)
                {
                    if (File.Exists(path))
                        using (FileStream stream = File.OpenRead(path))
                            current = (UserLists)serializer.Deserialize(stream);
                    else
                        current = new UserLists();
                }
                return current;
            }
        }

        public static void Save()
        {
            using (FileStream stream = File.Create(path))
                serializer.Serialize(stream, Current);
        }
    }
}
