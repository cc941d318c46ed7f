// Stand-in for the product's front-end programs (CleanMyPC, ReminderSystem, DragAgent and
// CleanMyPCSystemInterop), built once and copied under each name into the service's folder:
// it appends its own name and arguments as one line to clients.log there, and exits.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace FrontEnd
{
    static class Program
    {
        static void Main(string[] args)
        {
            string program = Assembly.GetEntryAssembly().Location;
            string log = Path.Combine(Path.GetDirectoryName(program), "clients.log");
            // Mono does not append atomically: programs started together take turns through a lock file
            while (true)
            {
                try
                {
                    using (new FileStream(log + ".lock", FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                        File.AppendAllText(log, Path.GetFileNameWithoutExtension(program) + " " + String.Join(" ", args) + Environment.NewLine);
                        return;
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(10);
                }
            }
        }
    }
}
