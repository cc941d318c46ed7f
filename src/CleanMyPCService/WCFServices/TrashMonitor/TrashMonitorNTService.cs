/*
 * Watches the recycle bin size through CleanMyPCWacther callbacks and drives a single client
 * window over a duplex WCF callback channel. The watcher's size callback only records the latest
 * size. A one-shot timer, re-armed every second, picks that size up under a lock and acts on it:
 * above the configured limit it launches the application or forwards the size to the registered
 * window, and at or below the limit it closes the window. The window registers by capturing its
 * callback channel, and cleaning starts only while a window is registered and the over-limit state
 * is set. Cleaning progress and completion are relayed back to the window, and completion resets
 * the over-limit state so the next crossing launches the application again.
 */
using System;
using System.ServiceModel;
using System.Threading;
using Common;
using CleanMyPC.Common;

namespace CleanMyPCService.WCFServices.TrashMonitor
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class TrashMonitorNTService : ITrashMonitorNTService
    {
        private static TrashMonitorNTService instance;
        /// <summary>
        /// Every constructed service assigns itself here, so the setter raises InstanceChanged with
        /// the new and the previous instance.
        /// </summary>
        public static TrashMonitorNTService Instance { get { return instance; } private set { var old = instance; instance = value; RaiseInstanceChanged(instance, old); } }

        public static event Common.Action<TrashMonitorNTService, TrashMonitorNTService> InstanceChanged;

        private static void RaiseInstanceChanged(TrashMonitorNTService newInstance, TrashMonitorNTService oldInstance)
        {
            // Copying the delegate to a local keeps it from turning null between the check and the
            // call if another thread unsubscribes.
            Common.Action<TrashMonitorNTService, TrashMonitorNTService> handler = InstanceChanged;
            if (handler != null)
                handler(newInstance, oldInstance);
        }

        public event System.Action<bool> AutomaticCleanupWindowIsOpenChanged;

        private void RaiseAutomaticCleanupWindowIsOpenChanged(bool newState)
        {
            System.Action<bool> handler = AutomaticCleanupWindowIsOpenChanged;
            if (handler != null)
                handler(newState);
        }

        #region attributes

        /// <summary>
        /// Shared by the timer's size handling and CleanTrashes, so cleaning cannot start while the
        /// limit decision is being made.
        /// </summary>
        private object updateSizeLockObj = new object();

        /// <summary>
        /// Null whenever no window is attached. It is set by RegisterWindow2 and cleared by
        /// UnRegisterWindow, CancelCleanTrashes, CleanFinished, and by the timer when a probe
        /// callback throws.
        /// </summary>
        private ITrashMonitorAppService registeredWindowClient; //Keep reference to call back wcf client

        /// <summary>
        /// Set when an over-limit size launches the application, and reset only in CleanFinished.
        /// While it is set, later over-limit sizes are forwarded to the window instead of launching
        /// again.
        /// </summary>
        public bool trashSizeAlreadyOverLimit = false;

        private Timer _tTimer;
        /// <summary>
        /// The latest size handed from the watcher thread to the timer. Only the newest value is
        /// kept, so several changes within one second collapse into one.
        /// </summary>
        private long _newSize;
        private bool _hasNewSize = false;

        #endregion

        public TrashMonitorNTService()
        {
            // Hold a singleton instance of the object, so that the host application can access it
            Instance = this;

            // Prepare the callbacks
            CleanMyPCWacther.TrashSizeChanged = UpdateSize;
            CleanMyPCWacther.CleanProgressChanged = SendProgressChanged;
            CleanMyPCWacther.CleanFinished = CleanFinished;

            // A limit of zero or less turns recycle monitoring off.
            CleanMyPCWacther.DoRecycleMonitoring = UserSettings.Current.AdvancedRecycleMonitorSize > 0;  
            
            // start monitoring
            CleanMyPCWacther.StartWatcher();
            CleanMyPCService.Log("TrashMonitorNTService started");
            // Due after 1000 ms with no period, so it fires once. The callback re-arms it, which
            // means ticks never overlap.
            _tTimer = new Timer(CallbackMethod, null, 1000, Timeout.Infinite);
        }

        void CallbackMethod(object o)
        {
            try
            {
                if (_hasNewSize)
                {
                    // The flag is cleared before the size is read, so a change that arrives during
                    // processing sets it again and is handled on the next tick.
                    _hasNewSize = false;
                    long newSize = _newSize;
                    CleanMyPCService.Log("TrashMonitorNTService.CallbackMethod");
                    // lock only here , to wait for other to finish
                    lock (updateSizeLockObj)
                    {
                        CleanMyPCService.Log("TrashMonitorNTService.CallbackMethod lock");
                        // With a limit of 1000 and a size of 1500, the over-limit branch runs. A
                        // size of 800, or exactly 1000, takes the closing branch.
                        if (newSize > UserSettings.Current.AdvancedRecycleMonitorSize)
                        {
                            CleanMyPCService.Log("TrashMonitorNTService.UpdateSize_Thread: lock exc: trashSizeAlreadyOverLimit = " + trashSizeAlreadyOverLimit + ": RecycleDetector.fromTimer = " + RecycleDetector.fromTimer);

                            try
                            {
                                // A probe with 0 checks whether the window channel still works. A
                                // failing callback, or a null client raising
                                // NullReferenceException, drops the client, which forces the
                                // launch below.
                                registeredWindowClient.UpdateSize(0);
                            }
                            catch (Exception)
                            {
                                registeredWindowClient = null;
                            }

                            // if registeredWindowClient is null: we should start CleanMyPC
                            if (!trashSizeAlreadyOverLimit || RecycleDetector.fromTimer || registeredWindowClient == null)
                            {
                                trashSizeAlreadyOverLimit = true;
                                // Clearing the flag consumes the detector's request, so it
                                // triggers only one launch.
                                RecycleDetector.fromTimer = false;

                                CleanMyPCService.Log("TrashMonitorNTService.UpdateSize_Thread:" + newSize);
                                CmpProcessCreation.StartCleanMyPC("TrashMonitor; " + newSize);
                                RaiseAutomaticCleanupWindowIsOpenChanged(true);
                            }
                            else
                            {
                                CleanMyPCService.Log("TrashMonitorNTService.UpdateSize_Thread: registeredWindowClient=" + (registeredWindowClient == null ? null : registeredWindowClient.ToString()));
                                if (registeredWindowClient != null)
                                    registeredWindowClient.UpdateSize(newSize);
                            }
                        }
                        else
                        {
                            // if already scanned and we reach to Limit mission has been completed. Now close the window
                            CleanMyPCService.Log("TrashMonitorNTService.UpdateSize_Thread: reached limits: lmt = " + UserSettings.Current.AdvancedRecycleMonitorSize);
                            // Runs for every new size at or below the limit and reports the window
                            // as closed even if none was registered.
                            if (registeredWindowClient != null)
                                registeredWindowClient.CloseWindow();
                            RaiseAutomaticCleanupWindowIsOpenChanged(false);
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Re-arms the timer one second after each tick finishes, including ticks whose
                // exceptions were swallowed above.
                if (_tTimer != null)
                    _tTimer.Change(1000, Timeout.Infinite); // 1 sec
            }

        }


        #region WCF callable method

        //The given client register itself to receive callbacks from the service
        public void RegisterWindow()
        {
            RegisterWindow2();
        }

        /// <summary>
        /// Replaces any earlier client with the caller's callback channel. It returns false only
        /// when the channel is null, and true otherwise, including after a logged exception.
        /// </summary>
        public bool RegisterWindow2()
        {
            CleanMyPCService.Log("TrashMonitorNTService.RegisterWindow: registeredWindowClient=" + (registeredWindowClient == null ? null : registeredWindowClient.ToString()));
            if (registeredWindowClient != null)
            {
                UnRegisterWindow();
            }
            try
            {
                registeredWindowClient = OperationContext.Current.GetCallbackChannel<ITrashMonitorAppService>();
                if (registeredWindowClient != null)
                {
                    CleanMyPCService.Log("TrashMonitorNTService.UpdateSize: trashSizeAlreadyOverLimit = " + trashSizeAlreadyOverLimit);
                    // Over the limit, the current size is queued again so the new window receives
                    // it. Otherwise nothing is pending, so the window is told to close.
                    if (trashSizeAlreadyOverLimit)
                    {
                        // if callbacks are not sent threaded, there are NamedPipe problems
                        new System.Threading.Thread(() =>
                        {
                            // UpdateSize only stores the value; the next timer tick delivers it to
                            // the window that has just registered.
                            UpdateSize(CleanMyPCWacther.TrashSize);
                        })
                        {
                            IsBackground = true,
                            CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture,
                            CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture
                        }.Start();

                    }
                    else
                    {
                        // if callbacks are not sent threaded, there are NamedPipe problems
                        new System.Threading.Thread(() =>
                        {
                            // An unhandled exception on a background thread would end the process,
                            // so a failing close callback is ignored.
                            try
                            {
                                if (registeredWindowClient != null)
                                {
                                    registeredWindowClient.CloseWindow();
                                }

                            }
                            catch (Exception)
                            {
                            }

                        })
                        {
                            IsBackground = true,
                            CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture,
                            CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture
                        }.Start();
                    }
                }
                else
                {
                    CleanMyPCService.Log("TrashMonitorNTService.RegisterWindow: cannot get client !");
                    return false; // cancel registration, client is missing
                }
            }
            catch (Exception exc)
            {
                CleanMyPCService.Log("TrashMonitorNTService.RegisterWindow: exception: " + exc.ToString());
            }
            CleanMyPCService.Log("TrashMonitorNTService.RegisterWindow: cannot get client !");
            return true;
        }

        public void UnRegisterWindow()
        {
            registeredWindowClient = null;
        }

        /// <summary>
        /// Called when the user is confirming Cleaning
        /// <param name="availableSize">The size in bytes of the space available to copy new files for alert on space lack</param>
        /// </summary>
        public void CleanTrashes(long availableSize)
        {
            // Takes the same lock as the timer tick, so the over-limit state cannot change halfway
            // through the check.
            lock (updateSizeLockObj)
            {
                // Without a registered window, or outside the over-limit state, the request is
                // silently ignored.
                if (registeredWindowClient == null)
                    return;

                if (trashSizeAlreadyOverLimit)
                {
                    CleanMyPCWacther.StartClean(availableSize);
                }
            }
        }

        /// <summary>
        /// Cancel every monitoring. The window has been closed by user
        /// </summary>
        public void CancelCleanTrashes()
        {
            CleanMyPCService.Log("CancelCleanTrashes()");
            UnRegisterWindow();
            // Stops any cleaning in progress after the client is dropped, so no further progress
            // is forwarded to the closed window.
            CleanMyPCWacther.CancelClean();     
            RaiseAutomaticCleanupWindowIsOpenChanged(false);
        }

        /// <summary>
        /// Called on the watcher's thread. It makes no WCF call itself and leaves all window
        /// interaction to the timer.
        /// </summary>
        private void UpdateSize(long newSize)
        {
            _newSize = newSize;
            _hasNewSize = true;
        }

        /// <summary>
        /// Relays cleaning progress only while a window is registered; otherwise the value is
        /// dropped.
        /// </summary>
        private void SendProgressChanged(double progress)
        {
            if (registeredWindowClient != null)
            {
                registeredWindowClient.ProgressChanged(progress);
            }
        }

        /// <summary>
        /// Called when the Cleaning is finished
        /// </summary>
        private void CleanFinished(long cleanedSize, bool limitationDenied, bool securityDenied)
        {
            if (registeredWindowClient != null)
            {
                registeredWindowClient.CleanFinished(cleanedSize, limitationDenied, securityDenied);
            }
            // Unregistering after the result is sent means no later callback reaches this window.
            UnRegisterWindow();
            RaiseAutomaticCleanupWindowIsOpenChanged(false);
            // Resetting the flag lets the next over-limit size launch the application again.
            trashSizeAlreadyOverLimit = false;
        }

        #endregion
    }
}
