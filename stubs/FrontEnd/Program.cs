// Stand-in for the product's front-end programs (CleanMyPC, ReminderSystem, DragAgent and
// CleanMyPCSystemInterop), built once and copied under each name into the service's folder:
// it appends its own name and arguments as one line to clients.log there, and exits.
using System;
using System.IO;
using System.Reflection;

namespace FrontEnd
{
    static class Program
    {
        static void Main(string[] args)
        {
            string program = Assembly.GetEntryAssembly().Location;
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(program), "clients.log"),
                Path.GetFileNameWithoutExtension(program) + " " + String.Join(" ", args) + Environment.NewLine);
        }
    }
}
