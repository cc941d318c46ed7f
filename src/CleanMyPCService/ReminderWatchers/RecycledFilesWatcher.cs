/*
 * Collects paths reported as deleted and, after a quiet spell, launches the reminder process once
 * per batch. The constructor hooks the trash monitor instance so the watcher knows when the
 * automatic cleanup window is open. Start and Stop attach and detach the deletion handler, and
 * each deletion restarts a one-shot timer. The timer callback drains the shared list and picks the
 * reminder to launch. Separate locks guard the list, the stopped flag and the window flag.
 */
using System.Collections.Generic;
using CleanMyPC.Common;
using CleanMyPCService;
using CleanMyPCService.WCFServices.TrashMonitor;
using System;
using System.Threading;

namespace CleanMyPCService.ReminderWatchers
{
    public class RecycledFilesWatcher
    {
        #region Fields
        private Timer notifyTimer;
        #region TrashMonitorWindowInteractionFields
        private bool otherWindowShown = false;
        #endregion
        #region CurentlyDeletedFilesAndFolders
        private List<string> recycledFilesAndFolders = new List<string>();
        private object listUsageLockObj = new object();
        #endregion
        #region timerRelatedFields
        private object stoppingLockObj = new object();
        private bool stopped = true;
        #endregion
        #region otherWindowShowingClosingLockObj
        private object otherWindowShowingClosingLockObj = new object();
        
        #endregion
        #endregion

        #region .ctors
        public RecycledFilesWatcher()
        {
            this.notifyTimer = new Timer(NotifyFilesDeleted, null, Timeout.Infinite, Timeout.Infinite);
            // The static change event keeps the window-state handler on whichever instance is
            // current; the handler below moves it from the old instance to the new one.
            TrashMonitorNTService.InstanceChanged += TrashMonitorNTService_InstanceChanged;
            TrashMonitorNTService inst = TrashMonitorNTService.Instance;
            if(inst != null)
                inst.AutomaticCleanupWindowIsOpenChanged += TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged;
        }
        #endregion

        #region PublicMethods
        public void Start()
        {
            lock(this.stoppingLockObj)
            {
                CleanMyPCWacther.FileSystemEntryDeleted += CleanMyPCWacther_FileSystemEntryDeleted;
                this.stopped = false;
            }
        }

        void TrashMonitorNTService_InstanceChanged(TrashMonitorNTService newInstance, TrashMonitorNTService oldInstance)
        {
            if(oldInstance != null)
                oldInstance.AutomaticCleanupWindowIsOpenChanged -= TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged;
            if(newInstance != null)
                newInstance.AutomaticCleanupWindowIsOpenChanged += TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged;
        }

        void TrashMonitorNTService_AutomaticCleanupWindowIsOpenChanged(bool newState)
        {
            lock(otherWindowShowingClosingLockObj)
            {
                this.otherWindowShown = newState;
            }
        }

        void CleanMyPCWacther_FileSystemEntryDeleted(string path)
        {
            lock(this.listUsageLockObj)
            {
                this.recycledFilesAndFolders.Add(path);
                // Each deletion pushes the single firing 2 seconds out, so a burst is reported
                // once; deletions at 0 s, 1 s and 1.5 s fire the timer at 3.5 s.
                this.notifyTimer.Change(TimeSpan.FromSeconds(2), TimeSpan.FromMilliseconds(Timeout.Infinite));
            }

        }
        public void Stop()
        {
            lock(this.stoppingLockObj)
            {
                this.stopped = true;
                CleanMyPCWacther.FileSystemEntryDeleted -= CleanMyPCWacther_FileSystemEntryDeleted;
            }
        }
        #endregion

      

        #region PrivateMethods
        private void NotifyFilesDeleted(object state)
        {
            // The extra second lets paths still arriving join this batch before the list is
            // drained.
            Thread.Sleep(TimeSpan.FromSeconds(1));

            lock(this.stoppingLockObj)
            {
                // When stopped, the list is not drained, so queued paths stay in it until a later
                // firing.
                if(this.stopped)
                    return;
            }

            // Copy current paths and clear list.
            List<string> recycledFilesAndFolders = new List<string>();
            // Copying under the lock and then clearing lets new deletions append while the launch
            // below runs.
            lock(this.listUsageLockObj)
            {
                recycledFilesAndFolders.AddRange(
                    this.recycledFilesAndFolders);

                this.recycledFilesAndFolders.Clear();
            }

            if(recycledFilesAndFolders.Count <= 0)
                return;

            if(recycledFilesAndFolders.Count == 1)
            {
                // A lone path ending in the data-log folder name gets its own command, with the
                // path quoted, and skips the window check.
                if(recycledFilesAndFolders[0].EndsWith(@"Datalogs\clearup"))
                {
                    CmpProcessCreation.StartReminderSystem(String.Format("{0} \"{1}\"", "RecycleCorrupted", recycledFilesAndFolders[0]),
                            -1);
                    return;
                }
            }
           
            lock(this.otherWindowShowingClosingLockObj)
            {
                // While the automatic cleanup window is open, the batch is discarded, because the
                // list was already cleared above.
                if(this.otherWindowShown)
                    return;
            }
            
            CmpProcessCreation.StartReminderSystem(String.Format("{0} {1}", "Recycled", recycledFilesAndFolders.Count), -1);
        }     
        #endregion

    }
}
