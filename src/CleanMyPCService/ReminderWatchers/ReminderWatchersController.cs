/*
 * Owns one instance of each reminder watcher, all created together with the controller, and
 * starts, stops or restarts them as a group.
 */
namespace CleanMyPCService.ReminderWatchers
{
    public class ReminderWatchersController
    {
        #region Fields
        private BrowsersWatcher bWatcher = new BrowsersWatcher();
        private AutorunWatcher autorunWatcher = new AutorunWatcher();
        private RecycledFilesWatcher recycledFilesWatcher = new RecycledFilesWatcher();
        /// <summary>
        /// Constructing this field starts the watcher's dispatcher thread and blocks until its
        /// scanner is created.
        /// </summary>
        private RegistryErrorsWatcher registryErrorsWatcher = new RegistryErrorsWatcher();
        private RegularCleanWatcher regularCleanWatcher = new RegularCleanWatcher();
        private PopupFiring popupsFiring = new PopupFiring();
        #endregion

        #region Public Methods
        public void StartAll()
        {
            bWatcher.Start();
            autorunWatcher.Start();
            recycledFilesWatcher.Start();
            registryErrorsWatcher.Start();
            regularCleanWatcher.Start();
            popupsFiring.Start();
        }

        public void StopAll()
        {
            // Each Stop is logged before it is called, so the last log line shows which Stop was
            // entered last.
            CleanMyPCService.Log("ReminderWatchersController.StopAll: bWatcher.Stop");
            bWatcher.Stop();
            CleanMyPCService.Log("ReminderWatchersController.StopAll: autorunWatcher.Stop");
            autorunWatcher.Stop();
            CleanMyPCService.Log("ReminderWatchersController.StopAll: recycledFilesWatcher.Stop");
            recycledFilesWatcher.Stop();
            CleanMyPCService.Log("ReminderWatchersController.StopAll: registryErrorsWatcher.Stop");
            registryErrorsWatcher.Stop();
            CleanMyPCService.Log("ReminderWatchersController.StopAll: regularCleanWatcher.Stop");
            regularCleanWatcher.Stop();
            CleanMyPCService.Log("ReminderWatchersController.StopAll: popupsFiring.Stop");
            popupsFiring.Stop();
        }

        public void ChangeForActivated()
        {
            // Stop followed by Start re-evaluates activation: Start arms polling only when not
            // activated, so after activation this watcher stays stopped.
            regularCleanWatcher.Stop();
            regularCleanWatcher.Start();
        }

        public void ChangeForLogon()
        {
            // Start arms the popup check only for a signed-in user name not already recorded, so
            // the logon of a new user triggers one immediate check.
            popupsFiring.Stop();
            popupsFiring.Start();
        }

        public void ClosePopupWindows()
        {
            popupsFiring.ClosePopups();
        }
        #endregion
    }
}
