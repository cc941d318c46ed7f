using System;
using System.ServiceModel;
using System.Threading;
using System.Collections.Generic;
using Common.FileRemover;

namespace CleanMyPCService.WCFServices.SecureErase
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SecureEraseNTService : ISecureEraseNTService
    {
        object updateSizeLockObj = new object();

        object deleteListLockObj = new object();
        object sendingCallbacksLockObj = new object();
        ISecureEraseAppService registeredWindowClient;
        DeleteList deleteList = new DeleteList();

        Thread cleaningThread;
        bool cleaningInProgress = false;

        Common.PauseObject cleaningPause = new Common.PauseObject();
        FullFileRemover fullFileRemover;

        #region Primary Methods--

        public SecureEraseNTService()
        {
        }

        public bool RegisterWindow()
        {
            if (registeredWindowClient != null)
            {
                UnRegisterWindow();
            }
            try
            {
                registeredWindowClient = OperationContext.Current.GetCallbackChannel<ISecureEraseAppService>();
                if (null == registeredWindowClient) return false;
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

        #region CleanState--

        public void CleanState()
        {
            lock (sendingCallbacksLockObj)
            {
                if (cleaningThread != null)
                {
                    try
                    {
                        cleaningThread.Abort();
                    }
                    catch { }
                }
                try
                {
                    cleaningPause.Pause = false;
                    cleaningInProgress = false;

                    lock (deleteListLockObj)
                    {
                        deleteList.Clear();
                        deleteList.Analyze();
                    }
                }
                catch
                {
                }
            }
        }

        #endregion

        #endregion Primary Methods


        #region Setup items for removing--

        #region AddFilesOrDirectoriesToDelete--

        public bool AddFilesOrDirectoriesToDelete(string[] paths)
        {
            lock (sendingCallbacksLockObj)
            {
                CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - before added items to list");
                bool addItemToStartCancellingResult = false;
                if (!cleaningInProgress)
                {
                    CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - before starting new thread");
                    Thread addingThread = new Thread(() => AddFilesOrDirectoriesToDeleteSync(paths));
                    addingThread.IsBackground = true;
                    addingThread.Name = "CleanMyPC Secure Erase thread";
                    addingThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                    addingThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                    CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - after startaed new thread");
                    addingThread.Start();
                    addItemToStartCancellingResult = true;
                }
                CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - after start new thread");
                return addItemToStartCancellingResult;
            }
        }

        private void AddFilesOrDirectoriesToDeleteSync(string[] paths)
        {
            CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - new thread to add items to list is running");
            long updatedPathsSize = 0;
            lock (deleteListLockObj)
            {
                CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - new thread has started add items to list");
                int prevForbiddenCount = deleteList.Forbidden.Count;
                int prevForbiddenAccessDeniedCount = deleteList.ForbiddenAccessDenied.Count;
                
                deleteList.AddRange(paths);
                deleteList.AnalyzeNewItems();

                int newForbiddenCount = deleteList.Forbidden.Count;
                int newForbiddenAccessDeniedCount = deleteList.ForbiddenAccessDenied.Count;
                updatedPathsSize = deleteList.TotalSize;

                if (newForbiddenCount > prevForbiddenCount)
                {
                    CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - report forbidden items");
                    if (registeredWindowClient != null)
                    {
                        lock (sendingCallbacksLockObj)
                        {
                            CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - prepare callback for forbidden items");
                            string[] newItems = new string[newForbiddenCount - prevForbiddenCount];
                            deleteList.Forbidden.CopyTo(prevForbiddenCount, newItems, 0, newItems.Length);
                            registeredWindowClient.ReportCannotEraseFiles(newItems, false);
                        }
                    }
                }
                if (newForbiddenAccessDeniedCount > prevForbiddenAccessDeniedCount)
                {
                    CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - report security forbidden items");
                    if (registeredWindowClient != null)
                    {
                        lock (sendingCallbacksLockObj)
                        {
                            CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - prepare callback for security forbidden items");
                            string[] newItems = new string[newForbiddenAccessDeniedCount - prevForbiddenAccessDeniedCount];
                            deleteList.ForbiddenAccessDenied.CopyTo(prevForbiddenAccessDeniedCount, newItems, 0, newItems.Length);
                            registeredWindowClient.ReportCannotEraseFiles(newItems, true);
                        }
                    }
                }
            }
            CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - report addition finished");
            if (registeredWindowClient != null)
            {
                lock (sendingCallbacksLockObj)
                {
                    CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - prepare callback for adding finish");
                    registeredWindowClient.ReportFilesChangingFinished(updatedPathsSize);
                }
            }
            CleanMyPCService.Log("AddFilesOrDirectoriesToDelete - completely finished");
        }

        #endregion AddFilesOrDirectoriesToDelete

        public bool RemoveFilesOrDirectoriesToDelete(string[] paths)
        {
            lock (sendingCallbacksLockObj)
            {
                if (cleaningInProgress)
                    return false;
                long updatedPathsSize;
                lock (deleteListLockObj)
                {
                    deleteList.RemoveRange(paths);
                    deleteList.Analyze();
                    updatedPathsSize = deleteList.TotalSize;
                }
                if (registeredWindowClient != null)
                    registeredWindowClient.ReportFilesChangingFinished(updatedPathsSize);
                return true;
            }
        }
        
        #endregion Setup items for removing--


        #region Remove selected items--

        #region EraseFiles--

        public void EraseFiles(long availableSize)
        {
            lock (sendingCallbacksLockObj)
            {
                cleaningThread = new Thread(() => EraseFilesSync(availableSize)) { IsBackground = true, Name = "CleanMyPC Secure Erase erasing thread" };
                cleaningThread.CurrentCulture = System.Threading.Thread.CurrentThread.CurrentCulture;
                cleaningThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentUICulture;
                cleaningThread.Start();
            }
        }
        private void EraseFilesSync(long availableSize)
        {
            cleaningInProgress = true;

            bool cannotChangeFile = false;
            bool limitationDenied = false;

            long erasedSize = 0;
            int erasedCount = 0;
            long iteratedItems = 0;

            
            double lastReportedProgress = 0;


            Dictionary<string, long> collectedPathes;
            lock (deleteListLockObj)
            {
                collectedPathes = new Dictionary<string, long>(deleteList.ToDelete);
            }
            
            foreach (KeyValuePair<string, long> pathInfo in collectedPathes)
            {
                if (availableSize < 0 || pathInfo.Value <= availableSize)
                {
                    fullFileRemover = new FullFileRemover();
                    fullFileRemover.PauseObj = cleaningPause;
                    fullFileRemover.ProgressTick += delegate(double progress)
                    {
                        double tickProgress = (iteratedItems * 95d + progress * 0.95) / collectedPathes.Count;
                        ReportProgressIfNeeded(tickProgress, ref lastReportedProgress);
                    };
                    fullFileRemover.FilePath = pathInfo.Key;

                    if (cleaningPause.Pause)
                        cleaningPause.Resume.WaitOne();
                    FullFileRemover.Method method;

                    try
                    {
                        int level = CleanMyPC.Common.UserSettings.Current.AdvancedSecureEraseLevel;

                        if (level < 1 || level > 4)
                        {
                            level = 1;
                        }
                        method = (FullFileRemover.Method)level;
                    }
                    catch
                    {
                        method = FullFileRemover.Method.Old;
                    }

                    try
                    {
                        if (fullFileRemover.StartShredder(method))
                        {
                            availableSize -= pathInfo.Value;
                            erasedSize += pathInfo.Value;
                            erasedCount++;
                        }
                        else
                        {
                            cannotChangeFile = true;
                        }
                    }
                    catch
                    {
                        cannotChangeFile = true;
                    }
                }
                else
                {
                    limitationDenied = true;

                }
                iteratedItems++;
                double currentProgress = iteratedItems * 95d / collectedPathes.Count;
                ReportProgressIfNeeded(currentProgress, ref lastReportedProgress);
            }



            ReportProgress(100);

            SendCleanFinished(erasedSize, erasedCount, limitationDenied, cannotChangeFile);

            deleteList.Clear();
            deleteList.Analyze();

            cleaningInProgress = false;
        }
        #endregion EraseFiles--

        private void ReportProgressIfNeeded(double currentProgress, ref double lastReportedProgress)
        {
            if (currentProgress - lastReportedProgress >= 0.5)
            {
                ReportProgress(currentProgress);
                lastReportedProgress = currentProgress;
            }
        }
        private void ReportProgress(double progress)
        {
            if(registeredWindowClient != null)
            {
                lock (sendingCallbacksLockObj)
                {
                    registeredWindowClient.ProgressChanged(progress);
                }
            }
        }
        private void SendCleanFinished(long cleanedSize, int numberOfCleanedItems, bool limitationDenied, bool securityDenied)
        {
            if (registeredWindowClient != null)
            {
                lock (sendingCallbacksLockObj)
                {
                    registeredWindowClient.CleanFinished(cleanedSize, numberOfCleanedItems, limitationDenied, securityDenied);
                }
            }
        }
        #endregion


        #region Control operations-

        public void PauseErase()
        {
            cleaningPause.Pause = true;
        }
        public void ResumeErase()
        {
            cleaningPause.Pause = false;
        }
        public void CancelErase()
        {
            lock (sendingCallbacksLockObj)
            {
                UnRegisterWindow();

                if (cleaningThread != null)
                {
                    try
                    {
                        cleaningThread.Abort();
                    }
                    catch { }
                }
                cleaningInProgress = false;
            }
        }
        #endregion

        #region ExecuteCommand--

        public void SendCustomCommand(int command)
        {
            if (registeredWindowClient != null)
            {
                lock (sendingCallbacksLockObj)
                {
                    registeredWindowClient.ExecuteCommand(command);
                }
            }
        }
        #endregion
    }



    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class SecureEraseStarterService : ISecureEraseStarterService
    {
        List<Common.Wcf.WCFHostParameters> startedServices = new List<Common.Wcf.WCFHostParameters>();
        
        public static SecureEraseStarterService Instance { get; set; }

        private static Dictionary<int, bool> eraseDropAgentWasEnabledForSession = new Dictionary<int, bool>();
        public SecureEraseStarterService()
        {
        }

        public bool StartEraseService(string clientUserName, string clientId)
        {
            SecureEraseStarterService.Instance = this;
            try
            {
                CloseEraseService(clientUserName, clientId);

                Common.Wcf.WCFHostParameters newService = Common.Wcf.WCFHostParameters.GetDefaultHostParameters(Common.Wcf.WCFServiceName.SecureEraseNTService, clientId);
                newService.AssociatedWCFUri.UserName = clientUserName;
                newService.ContractType = typeof(ISecureEraseNTService);
                newService.ServiceType = typeof(SecureEraseNTService);
                newService.ServiceSingletonInstance = new SecureEraseNTService();
                newService.Start();
                if (newService.CmpServiceHost != null && newService.CmpServiceHost.State == CommunicationState.Opened)
                {
                    startedServices.Add(newService);
                    return true;
                }

                return false;
            }
            catch
            {
            }
            return false;
        }
        public void ExecuteCustomAction(string clientUserName, string clientId, int actionId)
        {
            SecureEraseStarterService.Instance = this;
            try
            {
                for (int i = 0; i < startedServices.Count; i++)
                {
                    if (startedServices[i].AssociatedWCFUri.Suffix == clientId)
                    {
                        if (startedServices[i].AssociatedWCFUri.UserName == clientUserName)
                        {
                            SecureEraseNTService service = startedServices[i].ServiceSingletonInstance as SecureEraseNTService;
                            if (service == null)
                                return;
                            service.SendCustomCommand(actionId);
                            return;
                        }
                    }
                }
            }
            catch
            {
            }
        }
      
        public void CloseEraseService(string clientUserName, string clientId)
        {
            for (int i = 0; i < startedServices.Count; i++)
            {
                if (startedServices[i].AssociatedWCFUri.Suffix == clientId)
                {
                    if (startedServices[i].AssociatedWCFUri.UserName == clientUserName)
                    {
                        startedServices[i].Close();
                        startedServices.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        public static void StartOrStopEraseDropAgent(int sessionId = -1, bool firstStartSecureEraseDropAgent = false, bool forceStop = false)
        {
            lock (eraseDropAgentWasEnabledForSession)
            {
                CleanMyPCService.Log("StartOrStopEraseDropAgent - in ChangeEraseDropeAgetn: " + sessionId);
                if (sessionId < 0)
                {
                    sessionId = CmpProcessCreation.GetLoggedOnUserSesionId();
                }
                CleanMyPCService.Log("StartOrStopEraseDropAgent - after GetLoggedOnUserSesionId: " + sessionId);
                bool isRunning;
                if (!eraseDropAgentWasEnabledForSession.TryGetValue(sessionId, out isRunning))
                {
                    eraseDropAgentWasEnabledForSession.Add(sessionId, false);
                    isRunning = false;
                }

                CleanMyPCService.Log("StartOrStopEraseDropAgent - before checking internal settings. Value = " + isRunning);

                bool needToBeRunning = !forceStop && CleanMyPC.Common.UserSettings.Current.EnableSecureEraseDropAgent;
                if (isRunning == needToBeRunning)
                {
                    return;
                }



                isRunning = needToBeRunning;
                eraseDropAgentWasEnabledForSession[sessionId] = isRunning;

                CleanMyPCService.Log("StartOrStopEraseDropAgent - settings was changed. Value = " + isRunning);
                if (isRunning)
                {
                    CmpProcessCreation.StartCleanMyPCDropAgent(firstStartSecureEraseDropAgent ? " -FirstRun" : "", sessionId);
                    CmpProcessCreation.StartCleanMyPCSystemInterop("-InitAllAccess", sessionId);
                }
                else
                {
                    var processes = System.Diagnostics.Process.GetProcessesByName("DragAgent");
                    for (int i = 0; i < processes.Length; i++)
                    {
                        try
                        {
                            processes[i].Kill();
                            processes[i].Dispose();
                        }
                        catch
                        {
                        }
                    }
                    processes = System.Diagnostics.Process.GetProcessesByName("CleanMyPCSystemInterop");
                    for (int i = 0; i < processes.Length; i++)
                    {
                        try
                        {
                            processes[i].Kill();
                            processes[i].Dispose();
                        }
                        catch
                        {
                        }
                    }
                    List<int> keys = new List<int>(eraseDropAgentWasEnabledForSession.Keys);
                    foreach (var key in keys)
                    {
                        eraseDropAgentWasEnabledForSession[key] = false;
                    }

                    if (Instance != null)
                    {
                        for (int i = Instance.startedServices.Count - 1; i >= 0; i--)
                        {
                            Instance.startedServices[i].Close();
                        }

                        Instance.startedServices.Clear();
                    }
                }
                CleanMyPCService.Log("StartOrStopEraseDropAgent - after changing settings");
            }
        }

        public static void MarkEraseDropAgentAsStoped(int sessionId)
        {
            lock (eraseDropAgentWasEnabledForSession)
            {
                if (eraseDropAgentWasEnabledForSession.ContainsKey(sessionId))
                {
                    eraseDropAgentWasEnabledForSession[sessionId] = false;
                }
            }
        }
    }
}
