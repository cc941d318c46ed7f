using System;
using System.Threading;

namespace CleanMyPCService
{
    // lets the trash monitor report: first a minute after Start, then every hour
    public static class RecycleDetector
    {
        public static bool fromTimer = false;

        private static Timer timer;

        public static void Start()
        {
            timer = new Timer(OnTimerElapsed, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
        }

        public static void Stop()
        {
            if (timer != null)
            {
                timer.Dispose();
                timer = null;
            }
        }

        private static void OnTimerElapsed(object state)
        {
            CleanMyPCWacther.RecycleBinTimerElapsed = true;
            fromTimer = true;
            CleanMyPCWacther.RaiseTrashSizeChanged(CleanMyPCWacther.TrashSize, true);
        }
    }
}
