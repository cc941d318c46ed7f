using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Common.FileRemover
{
    public class DeleteList
    {
        private List<string> paths = new List<string>();
        private int analyzedCount = 0;

        public List<string> Forbidden { get; } = new List<string>();
        public List<string> ForbiddenAccessDenied { get; } = new List<string>();
        public Dictionary<string, long> ToDelete { get; } = new Dictionary<string, long>();

        public long TotalSize
        {
            get { return ToDelete.Values.Sum(); }
        }

        public void AddRange(string[] newPaths)
        {
            paths.AddRange(newPaths);
        }

        public void RemoveRange(string[] oldPaths)
        {
            paths.RemoveAll(oldPaths.Contains);
        }

        public void AnalyzeNewItems()
        {
            for (; analyzedCount < paths.Count; analyzedCount++)
                AnalyzeItem(paths[analyzedCount]);
        }

        public void Analyze()
        {
            Forbidden.Clear();
            ForbiddenAccessDenied.Clear();
            ToDelete.Clear();
            analyzedCount = 0;
            AnalyzeNewItems();
        }

        public void Clear()
        {
            paths.Clear();
            Analyze();
        }

        private void AnalyzeItem(string path)
        {
            bool isFolder = Directory.Exists(path);
            if ((!isFolder && !File.Exists(path)) || Path.GetPathRoot(path) == Path.GetFullPath(path))
            {
                Forbidden.Add(path);
                return;
            }
            try
            {
                long size = 0;
                foreach (string file in isFolder ? Directory.GetFiles(path, "*", SearchOption.AllDirectories) : new[] { path })
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                        size += stream.Length;
                ToDelete[path] = size;
            }
            catch (Exception)
            {
                ForbiddenAccessDenied.Add(path);
            }
        }
    }
}
