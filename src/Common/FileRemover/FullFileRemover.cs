using System;
using System.IO;
using System.Linq;

namespace Common.FileRemover
{
    public class FullFileRemover
    {
        // the number of overwrite passes of each method
        public enum Method { Old = 1, DoD = 2, DoDExtended = 3, Gutmann = 4 }

        private static readonly int[] passes = { 0, 1, 3, 7, 35 };

        public string FilePath { get; set; }
        public PauseObject PauseObj { get; set; }

        public event System.Action<double> ProgressTick;

        public bool StartShredder(Method method)
        {
            try
            {
                bool isFolder = Directory.Exists(FilePath);
                string[] files = isFolder ? Directory.GetFiles(FilePath, "*", SearchOption.AllDirectories) : new[] { FilePath };
                int passCount = passes[(int)method];
                long total = files.Sum(file => new FileInfo(file).Length) * passCount;
                long done = 0;
                byte[] buffer = new byte[64 * 1024];
                Random random = new Random();
                foreach (string file in files)
                {
                    using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.None))
                    {
                        for (int pass = 0; pass < passCount; pass++)
                        {
                            stream.Position = 0;
                            for (long left = stream.Length; left > 0; )
                            {
                                if (PauseObj != null && PauseObj.Pause)
                                    PauseObj.Resume.WaitOne();
                                int count = (int)Math.Min(buffer.Length, left);
                                random.NextBytes(buffer);
                                stream.Write(buffer, 0, count);
                                left -= count;
                                done += count;
                                ProgressTick?.Invoke(done * 100d / total);
                            }
                            stream.Flush(true);
                        }
                    }
                    File.Delete(file);
                }
                if (isFolder)
                    Directory.Delete(FilePath, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
