/*
 * Polls every minute while the product is not activated and, at most once every three hours,
 * launches a reminder about the last scan when that scan found something. Start arms a one-shot
 * timer only for unactivated installs. The callback compares the time of the last action with now,
 * then reads the user settings and the current user's scan statistic. Its finally block re-arms
 * the timer unless activation or Stop intervened.
 */
using CleanMyPC.Common;
using CleanMyPCService;
using System;
using System.Threading;

namespace CleanMyPCService.ReminderWatchers
{
    public class RegularCleanWatcher
    {
        #region Fields

        #region timerRelatedFields
        private object stoppingLockObj = new object();
        private bool stopped = true;
        /// <summary>
        /// Holds the time of construction or of the last three-hour pass; the three-hour gap is
        /// measured from it.
        /// </summary>
        private DateTime _dateTime;
        private Timer updateTimer;
        #endregion
        #endregion

        #region .ctors
        public RegularCleanWatcher()
        {
            _dateTime = DateTime.Now;
            this.updateTimer = new Timer(CheckTimeForClean, null, Timeout.Infinite, Timeout.Infinite);
        }

        #endregion

        #region PublicMethods
        public void Start()
        {
            lock(this.stoppingLockObj)
            {
                if(!ActivationApp.IsActivated)
                {
                    this.stopped = false;
                    // Calling Start again while running only moves the next check to one minute
                    // from now.
                    this.updateTimer.Change(TimeSpan.FromMinutes(1), TimeSpan.FromMilliseconds(Timeout.Infinite));
                }
            }
        }

        public void Stop()
        {
            lock(this.stoppingLockObj)
            {
                this.updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                this.stopped = true;
            }
        }


        #endregion

        #region PrivateMethods
        private void CheckTimeForClean(object state)
        {
            lock(this.stoppingLockObj)
            {
                if(this.stopped)
                    return;
            }
            try
            {
                CleanMyPCService.Log("Entering RegularCleanWatcher._dateTime: " + this._dateTime);
                CleanMyPCService.Log("Entering RegularCleanWatcher..now: " + DateTime.Now);
                // Example: built at 10:00, the checks at 10:01, 10:02 and so on skip until one
                // runs after 13:00; that pass resets the mark, so the next qualifying pass comes
                // after about 16:00.
                if(this._dateTime.AddHours(3) < DateTime.Now)
                {
                    CleanMyPCService.Log("Entering RegularCleanWatcher.this._dateTime.AddHours(3) < DateTime.Now");
                    this._dateTime  = DateTime.Now;
                    bool? mustUpdate = null;
                    UserSettings.Current.Refresh();

                    DateTime lastScanDate = UserSettings.Current.LastScanDate;
                    CleanMyPCService.Log("CheckTimeForClean LastScanDate: " + lastScanDate);
                    long fs = -1;

                    // A default DateTime has year 1, so a missing scan date fails this test and
                    // nothing is launched.
                    if(lastScanDate.Year > 2000)
                    {
                        CleanMyPCService.Log("CheckTimeForClean DateTime.Y > 2000");
                        mustUpdate = true;
                        if(mustUpdate.Value)
                        {
                            CleanMyPCService.Log("CheckTimeForClean: " + Win32API.GetLoggedInUserName());
                            ScanStatistic s = UserSettings.Current.LastTimeScanned.FindByName(Win32API.GetLoggedInUserName());
                            if(s != null)
                                fs = s.FoundSize;
                            // No statistic (fs stays -1) or a zero found size clears mustUpdate,
                            // so nothing is launched.
                            if(fs <= 0)
                            {
                                mustUpdate = null;
                                CleanMyPCService.Log("CheckTimeForClean: s <= 0");                                
                            }
                        }
                    }
                    CleanMyPCService.Log("CheckTimeForClean: mustUpdate.HasValue: " + mustUpdate.HasValue);
                    if(mustUpdate.HasValue)
                    {                        
                        if(!ActivationApp.IsActivated)
                        {
                            // The arguments are the command name, True, the last scan date
                            // formatted with the current culture, and the found size.
                            CmpProcessCreation.StartReminderSystem(
                                    string.Format(
                                    "{0} {1} {2} {3}",
                                    new object[] {"SupportFiresPopups", mustUpdate.Value, lastScanDate, fs}), -1);
                        }
                        else
                        {
                            CleanMyPCService.Log("CheckTimeForClean: user activated: can not run now");                            
                        }
                    }
                }  
            }
            catch(Exception E)
            {
                // Errors are only logged; the finally block below still re-arms the timer.
                CleanMyPCService.Log("Fatal error in CheckTimeForClean: " + E.Message);
            }
            finally
            {
                // Once activated, the timer is not re-armed, and polling ends until Start is
                // called again while not activated.
                if(!ActivationApp.IsActivated)
                {
                    lock(this.stoppingLockObj)
                    {
                        if(!this.stopped)
                            this.updateTimer.Change(TimeSpan.FromMinutes(1), TimeSpan.FromMilliseconds(Timeout.Infinite));
                    }
                }
            }
        }       
        #endregion

    }
}
