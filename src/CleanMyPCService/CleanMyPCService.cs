using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceProcess;
using Common;
using Common.Wcf;
using CleanMyPCService.ReminderWatchers;
using CleanMyPCService.WCFServices.Activation;
using CleanMyPCService.WCFServices.CmpDataFiles;
using CleanMyPCService.WCFServices.Logging;
using CleanMyPCService.WCFServices.SecureErase;
using CleanMyPCService.WCFServices.TrashMonitor;
using CleanMyPCService.WCFServices.UsbMonitor;

namespace CleanMyPCService
{
    public class CleanMyPCService : ServiceBase
    {
        #region fields

        public static bool EnableAutorunReminder = false;
        public static bool EnableBrowserReminder = false;
        public static object SettingsChangingLockObj = new object();

        private static readonly object logLockObj = new object();
        private static readonly string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CleanMyPCService.log");

        private List<WCFHostParameters> hosts = new List<WCFHostParameters>();
        private ReminderWatchersController watchersController;
        private UsbDrives usbDrives = new UsbDrives();
        private Dictionary<string, UsbMonitorNTService> usbMonitors = new Dictionary<string, UsbMonitorNTService>();

        #endregion

        public CleanMyPCService()
        {
            ServiceName = "CleanMyPCService";
            CanHandleSessionChangeEvent = true;
        }

        static void Main()
        {
            ServiceBase.Run(new CleanMyPCService());
        }

        public static void Log(string message)
        {
            lock (logLockObj)
                File.AppendAllText(logPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message + Environment.NewLine);
        }

        #region service events

        protected override void OnStart(string[] args)
        {
            Log("CleanMyPCService starting");
            ActivationNTService activationService = new ActivationNTService();
            StartHost(WCFServiceName.Activation, typeof(IActivationNTService), activationService);
            StartHost(WCFServiceName.CmpDataFiles, typeof(ICmpDataFilesService), new CmpDataFilesService());
            StartHost(WCFServiceName.Logging, typeof(ILoggingService), new LoggingService());
            StartHost(WCFServiceName.SecureEraseStarter, typeof(ISecureEraseStarterService), new SecureEraseStarterService());
            StartHost(WCFServiceName.TrashMonitor, typeof(ITrashMonitorNTService), new TrashMonitorNTService());

            watchersController = new ReminderWatchersController();
            watchersController.StartAll();
            activationService.Activated += () =>
            {
                watchersController.ChangeForActivated();
                watchersController.ClosePopupWindows();
            };
            RecycleDetector.Start();
            SecureEraseStarterService.StartOrStopEraseDropAgent();

            usbDrives.DriveArrived += OnUsbDriveArrived;
            usbDrives.DriveRemoved += OnUsbDriveRemoved;
            usbDrives.Start();
            Log("CleanMyPCService started: watchers started");
        }

        protected override void OnStop()
        {
            usbDrives.Stop();
            watchersController.StopAll();
            CleanMyPCWacther.StopWatcher();
            RecycleDetector.Stop();
            foreach (WCFHostParameters host in hosts)
                host.Close();
            Log("CleanMyPCService stopped");
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            if (changeDescription.Reason == SessionChangeReason.SessionLogon)
            {
                watchersController.ChangeForLogon();
                SecureEraseStarterService.StartOrStopEraseDropAgent(changeDescription.SessionId);
            }
            else if (changeDescription.Reason == SessionChangeReason.SessionLogoff)
                SecureEraseStarterService.MarkEraseDropAgentAsStoped(changeDescription.SessionId);
        }

        #endregion

        #region helpers

        private void StartHost(WCFServiceName name, Type contractType, object service)
        {
            WCFHostParameters host = WCFHostParameters.GetDefaultHostParameters(name, String.Empty);
            host.ContractType = contractType;
            host.ServiceType = service.GetType();
            host.ServiceSingletonInstance = service;
            host.Start();
            hosts.Add(host);
        }

        private void OnUsbDriveArrived(string pnpId)
        {
            Log("USB drive arrived: " + pnpId);
            if (UserLists.Current.FlashList.Exists(entry => entry.TreePath == pnpId))
                return;
            UsbMonitorNTService usbMonitor = new UsbMonitorNTService(pnpId);
            lock (usbMonitors)
                usbMonitors[pnpId] = usbMonitor;
            usbMonitor.FindFiles();
        }

        private void OnUsbDriveRemoved(string pnpId)
        {
            Log("USB drive removed: " + pnpId);
            UsbMonitorNTService usbMonitor;
            lock (usbMonitors)
            {
                if (!usbMonitors.TryGetValue(pnpId, out usbMonitor))
                    return;
                usbMonitors.Remove(pnpId);
            }
            usbMonitor.SendCloseWindow();
        }

        #endregion
    }
}
