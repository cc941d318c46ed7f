/*
 * A per-device WCF service object for one removable drive, identified by its PnP id. The
 * constructor builds host parameters whose address suffix comes from the id, binds them to this
 * object, and looks up the device's display name and drive name. FindFiles scans the drive with a
 * DeviceCleaner. When the scan finds trash, the host is started and the application is launched
 * with "UsbMount; id; size" arguments; its window then registers and can request cleaning or
 * cancellation, or add the device to the ignore list. Progress and completion are forwarded to the
 * window through its callback channel.
 */
using System;
using System.ServiceModel;
using Common;
using Common.Wcf;
using SearchHelper;

namespace CleanMyPCService.WCFServices.UsbMonitor
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UsbMonitorNTService : IUsbMonitorNTService
    {
        #region attributes

        private string pnpId;
        private string deviceDisplayName;
        private string driveName;
        private WCFHostParameters usbMonitorServiceParams;
        /// <summary>
        /// Null until FindFiles runs, so cleaning and cancellation calls do nothing before a scan.
        /// </summary>
        private DeviceCleaner deviceCleaner;

        private IUsbMonitorAppService registeredWindowClient; //Keep reference to call back wcf client

        #endregion

        public UsbMonitorNTService(String pnpId)
        {
            this.pnpId = pnpId;
            string suffix = WCFUri.GetSuffixFromId(pnpId);
            usbMonitorServiceParams = WCFHostParameters.GetDefaultHostParameters(WCFServiceName.UsbMonitor, suffix);
            usbMonitorServiceParams.ContractType = typeof(IUsbMonitorNTService);
            usbMonitorServiceParams.ServiceType = typeof(UsbMonitorNTService);
            // The host serves this exact object, so the window talks to the instance that holds
            // the scan results.
            usbMonitorServiceParams.ServiceSingletonInstance = this;

            // The first element becomes the display name and the second the drive name. When the
            // lookup returns null, both stay null and FindFiles returns without scanning.
            string[] driverLoaded = DeviceCleaner.GetRemovedDriverLoaded(pnpId);
            if (driverLoaded != null)
            {
                deviceDisplayName = driverLoaded[0];
                driveName = driverLoaded[1];
            }
        }

        #region WCF callable method

        public string PnpId
        {
            get { return pnpId; }
            set { pnpId = value; }
        }

        //The given client register itself to receive callbacks from the service

        public bool RegisterWindow()
        {
            // Replaces any previous client. Returns false when the channel is null or the lookup
            // throws, for example when no OperationContext exists outside a call.
            if (registeredWindowClient != null)
            {
                UnRegisterWindow();
            }
            try
            {
                registeredWindowClient = OperationContext.Current.GetCallbackChannel<IUsbMonitorAppService>();
                if (registeredWindowClient == null)
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return true;

        }

        private void UnRegisterWindow()
        {
            registeredWindowClient = null;
        }

        public void CleanTrashes(long availableSize)
        {
            // Cleaning needs both a registered window and a cleaner created by FindFiles.
            if (registeredWindowClient == null)
                return;
            if (deviceCleaner != null)
            {
                deviceCleaner.StartClean(availableSize);
            }
        }

        public void CancelCleanTrashes()
        {
            UnRegisterWindow();
            if (deviceCleaner != null)
            {
                deviceCleaner.CancelClean();
            }
            // Closes the endpoint only if the host was started, which happens only after a scan
            // found trash.
            if (usbMonitorServiceParams != null && usbMonitorServiceParams.CmpServiceHost != null)
            {
                usbMonitorServiceParams.Close();
            }
        }

        public void AddToIgnoreList()
        {
            // Adds an entry keyed by the PnP id with the device's display name, then persists the
            // lists.
            UserLists.Current.FlashList.Add(new ListEntry() { TreePath = pnpId, DisplayPath = deviceDisplayName });
            UserLists.Save();
        }
        #endregion


        #region private methods

        public void FindFiles()
        {
            if (String.IsNullOrEmpty(driveName))
            {
                return;
            }
            CleanMyPCService.Log("UsbMonitorNTService.FindFiles: driveName = " + driveName);
            // Each call creates a new cleaner and subscribes to it, replacing any earlier one.
            deviceCleaner = new DeviceCleaner();
            deviceCleaner.ScanComplete += deviceCleaner_ScanComplete;
            deviceCleaner.CleanProgressChanged = SendProgressChanged;
            deviceCleaner.CleanFinished = CleanFinished;
            deviceCleaner.StartScan(driveName, false);
        }

        void deviceCleaner_ScanComplete(DeviceCleaner dCleaner)
        {
            CleanMyPCService.Log("UsbMonitorNTService.deviceCleaner_ScanComplete: driveName = " + driveName);
            CleanMyPCService.Log("UsbMonitorNTService.deviceCleaner_ScanComplete: CleanTrashes.Count = " + dCleaner.CleanTrashes.Count);
            // Ignores completion from a cleaner that a later FindFiles call has replaced.
            if (dCleaner != deviceCleaner)
                return;

            // The host starts and the application launches only when trash was found. For a trash
            // size of 2048, the arguments end with "; 2048".
            if (dCleaner.CleanTrashes.Count > 0)
            { 
                usbMonitorServiceParams.Start();
                string args = String.Format("{0}; {1}; {2}", "UsbMount", pnpId, dCleaner.TrashSize);
                CleanMyPCService.Log("UsbMonitorNTService.deviceCleaner_ScanComplete: args = " + args); 
                CmpProcessCreation.StartCleanMyPC(args);
            }
        }

        /// <summary>
        /// Closes the window and stops both scanning and cleaning, but leaves the WCF host open.
        /// </summary>
        public void SendCloseWindow()
        {
            if (registeredWindowClient != null)
            {
                registeredWindowClient.CloseWindow();
            }
            if (deviceCleaner != null)
            {
                deviceCleaner.StopScan();
                deviceCleaner.CancelClean();
            }
        }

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
        private void CleanFinished(long cleanedSize, int numberOfCleanedItems, bool limitationDenied, bool securityDenied)
        {
            if (registeredWindowClient != null)
            {
                registeredWindowClient.CleanFinished(cleanedSize, numberOfCleanedItems, limitationDenied, securityDenied);
            }
            // Unregistering after the result is sent keeps later callbacks from reaching the
            // finished window.
            UnRegisterWindow();
        }
        #endregion
    }
}
