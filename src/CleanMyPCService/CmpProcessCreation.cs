using System;
using System.Diagnostics;
using System.IO;

namespace CleanMyPCService
{
    // starts the front-end programs, which stand in the service's own folder
    public static class CmpProcessCreation
    {
        public static void StartCleanMyPC(string args)
        {
            Start("CleanMyPC.exe", args, -1);
        }

        public static void StartReminderSystem(string args, int sessionId)
        {
            Start("ReminderSystem.exe", args, sessionId);
        }

        public static void StartCleanMyPCDropAgent(string args, int sessionId)
        {
            Start("DragAgent.exe", args, sessionId);
        }

        public static void StartCleanMyPCSystemInterop(string args, int sessionId)
        {
            Start("CleanMyPCSystemInterop.exe", args, sessionId);
        }

        public static int GetLoggedOnUserSesionId()
        {
            return Process.GetCurrentProcess().SessionId;
        }

        // a throw on a timer thread would end the service: log and swallow a failure to start
        private static void Start(string program, string args, int sessionId)
        {
            try
            {
                CleanMyPCService.Log("CmpProcessCreation: starting " + program + " " + args + " in session " + sessionId);
                // Mono splits the arguments as a shell does, where a backslash escapes the next character
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                    args = args.Replace("\\", "\\\\");
                Process.Start(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, program), args).Dispose();
            }
            catch (Exception exc)
            {
                CleanMyPCService.Log("CmpProcessCreation: cannot start " + program + ": " + exc.Message);
            }
        }
    }
}
