/*
 * Decides, from a one-shot timer, whether the signed-in user should get a reminder popup, and
 * launches the reminder process when so. Start arms the timer once per user name. The callback
 * reads that user's last scan statistic and the activation state, and combines popup flags from
 * size thresholds. A registry marker can then suppress one launch. A stopped flag, read and
 * written under one lock, lets Stop cancel passes that have not begun.
 */
using System.Collections.Generic;
using CleanMyPC.Common;
using CleanMyPCService;
using ReminderSystem.Reminders;
using Alvario.Common;
using System;
using System.Threading;

namespace CleanMyPCService.ReminderWatchers
{
    public class PopupFiring
    {
        #region Fields

        #region timerRelatedFields

        private Timer updateTimer;
        private object stoppingLockObj = new object();
        private bool stopped = true;

        #endregion

        /// <summary>
        /// Names are never removed, so Start arms the timer at most once for each user name during
        /// this object's lifetime.
        /// </summary>
        private List<string> startedForUsers = new List<string>();

        #endregion

        #region .ctors

        public PopupFiring()
        {
            updateTimer = new Timer(CheckPopupsAndFire, null, Timeout.Infinite, Timeout.Infinite);            
        }

        #endregion

        #region PublicMethods

        public void Start()
        {
            lock(stoppingLockObj)
            {
                string user = Win32API.GetLoggedInUserName();
                if(startedForUsers.Contains(user))
                    return;

                stopped = false;
                startedForUsers.Add(user);
                // A due time of zero with an infinite period (-1 ms) runs the check once, right
                // away, on a thread-pool thread.
                updateTimer.Change(TimeSpan.Zero, TimeSpan.FromMilliseconds(Timeout.Infinite));
            }
        }

        public void Stop()
        {
            lock(stoppingLockObj)
            {
                updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                stopped = true;
            }            
        }

        #endregion

        private void CheckPopupsAndFire(object state)
        {
            // Only the flag test is locked and the rest of the pass runs outside the lock, so Stop
            // never waits for a pass and cannot abort one already past this point.
            lock(stoppingLockObj)
            {
                if(stopped)
                    return;
            }

            PopupType popupType = PopupType.None;
            long possibleReleaseSize = 0;
            long hiberfileSize = 0;

            // Any failure in this block is swallowed; popupType keeps the flags set before the
            // failure, and those still lead to a launch below.
            try
            {
                UserSettings.Current.Refresh();
                long quietSystemSize = -1;
                CleanMyPCService.Log("PopupFiring: user: " + Win32API.GetLoggedInUserName());
                ScanStatistic s = UserSettings.Current.LastTimeScanned.FindByName(Win32API.GetLoggedInUserName());
                if(s != null)
                {
                    CleanMyPCService.Log("PopupFiring: scanstat:" + s.ToString());
                    quietSystemSize = s.FoundSize;
                }

                if(!ActivationApp.IsActivated || ActivationApp.IsTrial())
                {
                    // quietSystemSize stays -1 when the user has no statistic, so this test fails
                    // and popupType remains None.
                    if((possibleReleaseSize = quietSystemSize) > 0)
                    {
                        RegistryHelper rh = new RegistryHelper();
                        hiberfileSize = rh.GetHiberfileSize();
                        popupType = PopupType.Limitation;

                        // Example: 1.5 GiB found plus a 1 GiB hibernation file gives 2.5 GiB,
                        // above the 2147483648-byte threshold, so Greatness is added to
                        // Limitation.
                        if(possibleReleaseSize + hiberfileSize > (2L * 1024 * 1024 * 1024))
                        {
                            popupType |= PopupType.Greatness;
                        }

                        try
                        {
                            long systemDiskTotalSize = Common.SystemProfiler.GetSystemDiskInfo(Common.SystemDiskInfoType.DiskTotalSize);
                            long systemDiskFreeSizeForUser = Common.SystemProfiler.GetSystemDiskInfo(Common.SystemDiskInfoType.DiskFreeSpaceForUser);
                            // Disk is added when free space is under 30% of the disk and the
                            // reclaimable total exceeds 10% of that free space; a 100 GB disk with
                            // 20 GB free and 3 GB reclaimable qualifies (20 < 30 and 3 > 2).
                            if(systemDiskFreeSizeForUser < 0.3 * systemDiskTotalSize && possibleReleaseSize + hiberfileSize > 0.1 * systemDiskFreeSizeForUser)
                            {
                                popupType |= PopupType.Disk;
                            }
                        }
                        catch { }
                    }
                }
            }
            catch { }
            if(popupType != PopupType.None)
            {
                if(StartReminder())
                {
                    CmpProcessCreation.StartReminderSystem(
                        string.Format(
                        "SupportFiresPopups {0} {1} {2}",
                        new object[] { "SupportFiresPopups", (int)popupType, possibleReleaseSize, hiberfileSize }
                        ), -1);
                }
            }
        }

        /// <summary>
        /// Returns false and deletes the marker value when it exists under the subkey of
        /// HKEY_LOCAL_MACHINE, so one marker suppresses exactly one launch; returns true when the
        /// subkey or value is missing. The key is opened writable for the delete.
        /// </summary>
        private bool StartReminder()
        {
            bool result = true;
            
            Microsoft.Win32.RegistryKey key = null;
            try
            {
                key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\WebCompanion", true);
                if(key != null)
                {
                    List<string> svalues = new List<string>(key.GetValueNames());
                    if(svalues.Contains("CleanMyPC"))
                    {
                        result = false;
                        key.DeleteValue("CleanMyPC");
                    }
                }
            }
            finally
            {
                if(key != null)
                    key.Close();
            }

            return result;
        }
        
        /// <summary>
        /// Only for activated installs, launches the reminder process with just the command name
        /// and no size values.
        /// </summary>
        public void ClosePopups()
        {
            if(ActivationApp.IsActivated)
            {
                CmpProcessCreation.StartReminderSystem("SupportFiresPopups", -1);
            }
        }
    }
}
