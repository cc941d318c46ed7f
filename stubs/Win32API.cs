// Stand-in for the Windows session API (WTS): the logged-in user is the user this process runs as.
using System;

namespace CleanMyPC.Common
{
    public static class Win32API
    {
        public static string GetLoggedInUserName()
        {
            return Environment.UserName;
        }
    }
}
