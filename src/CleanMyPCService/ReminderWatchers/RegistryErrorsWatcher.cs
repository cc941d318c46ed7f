/*
 * Runs registry scans on a private dispatcher thread and launches a reminder when the shared
 * registry-cleaner results hold many errors. The constructor starts a background thread pumping a
 * WPF dispatcher and creates the scanner on it. Start arms a one-shot timer for 3 minutes, and the
 * timer callback begins a scan. The completion handler reports, clears the shared results and
 * re-arms the timer for an hour. A stopped flag, read and written under one lock, ends that cycle.
 */
using System.Threading;
using CleanMyPC.Common;
using RegistryCleaner;
using System;
using System.Windows.Threading;

namespace CleanMyPCService.ReminderWatchers
{
    public class RegistryErrorsWatcher
    {
        #region Fields

        #region RegCleanerRelatedFields
        private Dispatcher registryCleanerDispatcher;
        private RegScannerMasterClass registryScanner;
        #endregion
        #region timerRelatedFields
        private object stoppingLockObj = new object();
        private bool stopped = true;
        private DateTime startTime;

        private Timer updateTimer;
        #endregion
        #region dispatcherLockObj
        private object dispatcherLock = new object();
        #endregion
        #endregion

        #region .ctors
        public RegistryErrorsWatcher()
        {
            this.updateTimer = new Timer(UpdateRegistryErrors, null, Timeout.Infinite, Timeout.Infinite);

            lock(this.dispatcherLock)
            {
                if(this.registryCleanerDispatcher == null)
                {
                    // The event blocks the constructor until the new thread has stored its
                    // dispatcher and the dispatcher loop has run the queued callback, so the field
                    // is set before the Invoke below uses it.
                    AutoResetEvent ev = new AutoResetEvent(false);
                    new Thread(
                        delegate()
                        {
                            this.registryCleanerDispatcher = Dispatcher.CurrentDispatcher;
                            this.registryCleanerDispatcher.BeginInvoke(
                                DispatcherPriority.Normal, new ThreadStart(
                                    delegate { ev.Set(); }));
                            Dispatcher.Run();
                        })
                    {
                        // Background, so the thread does not keep the process alive; the cultures
                        // are copied so that work on the dispatcher thread formats like the
                        // creating thread.
                        IsBackground = true,
                        CurrentCulture = Thread.CurrentThread.CurrentCulture,
                        CurrentUICulture = Thread.CurrentThread.CurrentUICulture
                    }
                        .Start();

                    ev.WaitOne();
                }
            }

            // Invoke is synchronous, so the scanner exists when the constructor returns, and it is
            // created on the dispatcher thread.
            this.registryCleanerDispatcher.Invoke(DispatcherPriority.Normal, new Common.Action(
                delegate
                {
                    this.registryScanner = new RegScannerMasterClass();
                    this.registryScanner.ScaningCompited += OnRegistryScanCompleted;
                    this.registryScanner.ScaningPathChanged += delegate(string path)
                    {
                        // Each path-change notification blocks its caller for 50 ms.
                        Thread.Sleep(50);
                    };
                }));
        }

        #endregion

        #region PublicMethods
        public void Start()
        {
            lock(this.stoppingLockObj)
            {
                this.stopped = false;
                // The first scan comes 3 minutes after Start and fires once; later scans are
                // scheduled from OnRegistryScanCompleted.
                this.updateTimer.Change(TimeSpan.FromMinutes(3), TimeSpan.FromMilliseconds(Timeout.Infinite));
            }
        }

        public void Stop()
        {
            CleanMyPCService.Log("Entering RegistryErrorsWatcher.Stop()");
            lock(this.stoppingLockObj)
            {
                CleanMyPCService.Log("Entering RegistryErrorsWatcher.Stop().stoppingLockObj");
                this.updateTimer.Change(Timeout.Infinite, Timeout.Infinite);
                CleanMyPCService.Log("After RegistryErrorsWatcher.Stop().stoppingLockObj.updateTimer.Change(Timeout.Infinite, Timeout.Infinite)");
                this.stopped = true;
                CleanMyPCService.Log("After RegistryErrorsWatcher.Stop().stoppingLockObj.stoped = true");
                // This runs under the same lock that the completion handler takes before
                // re-arming, so once the flag is set no new hourly scan is scheduled.
                this.registryScanner.StopScaning();
                CleanMyPCService.Log("After RegistryErrorsWatcher.Stop().stoppingLockObj.registryScanner.StopScaning()");

                this.ClearRegistryCleaner();
                CleanMyPCService.Log("After RegistryErrorsWatcher.Stop().stoppingLockObj.ClearRegistryCleaner()");
            }
        }


        #endregion

        #region PrivateMethods
        private void UpdateRegistryErrors(object state)
        {
            CleanMyPCService.Log("Entering RegistryErrorsWatcher.UpdateRegistryErrors()");
            lock(this.stoppingLockObj)
            {
                if(this.stopped)
                    return;
            }

            CleanMyPCService.Log("RegistryErrorsWatcher.UpdateRegistryErrors(). After sopped check");

            // Queues a reset of the shared results before the new scan starts.
            this.ClearRegistryCleaner();

            this.startTime = DateTime.Now;
            this.registryScanner.BeginScaningAll();

            CleanMyPCService.Log("Completed RegistryErrorsWatcher.UpdateRegistryErrors(). After registryScanner.BeginScaningAll()");
        }

        private void OnRegistryScanCompleted()
        {
            // The count is read before the reset is queued; 150 errors launch "RegistryErrors
            // 150", while exactly 100 launch nothing.
            if(Common.HelpfulClass.RegistryCleaner.Error.Count > 100)
            {
                CmpProcessCreation.StartReminderSystem(
                        string.Format("{0} {1}", "RegistryErrors", Common.HelpfulClass.RegistryCleaner.Error.Count)
                    , -1);
            }

            this.ClearRegistryCleaner();

            lock(this.stoppingLockObj)
            {
                // The next scan comes an hour after this one completes, and only while not
                // stopped.
                if(!this.stopped)
                    this.updateTimer.Change(TimeSpan.FromHours(1), TimeSpan.FromMilliseconds(Timeout.Infinite));
            }
        }

        /// <summary>
        /// Posts the reset with BeginInvoke to the dispatcher that owns the shared cleaner object
        /// and returns at once, so the clearing happens later on that thread.
        /// </summary>
        private void ClearRegistryCleaner()
        {
            Common.HelpfulClass.RegistryCleaner.Dispatcher.BeginInvoke(DispatcherPriority.Normal,
                                    new Common.Action(
                                        delegate
                                        {
                                            Common.HelpfulClass.RegistryCleaner.Error.Clear();
                                            Common.HelpfulClass.RegistryCleaner.ClearChildren(false);
                                            Common.HelpfulClass.RegistryCleaner.Size = 0;
                                            Common.HelpfulClass.RegistryCleaner.Delete = true;
                                            
                                        }));
        }

        #endregion

    }
}
