using CleanMyPC.Common;
using CleanMyPCService;
using System;
using System.Security;
using System.ServiceModel;

namespace CleanMyPCService.WCFServices.SecureErase
{
    internal interface ISecureEraseAppService
    {
        /// <summary>
        /// Complains about an item that cannot be cleaned.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ReportCannotEraseFiles(string[] paths, bool accessDenied);

        /// <summary>
        /// Called when finishes file size updating.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ReportFilesChangingFinished(long currentSize);

        /// <summary>
        /// Called when progress status is changed.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ProgressChanged(double currentProgress);

        /// <summary>
        /// Called when cleanup is successfully  finished by all types of invoking.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CleanFinished(long cleanedSize, int numberOfCleanedItems, bool limitationDenied, bool securityDenied);

        /// <summary>
        /// Called when an action command is clicked by the user.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ExecuteCommand(int command);
    }

    [ServiceContract(CallbackContract = typeof(ISecureEraseAppService))]
    internal interface ISecureEraseNTService
    {
        /// <summary>
        /// Registers a client window.
        /// </summary>
        [OperationContract]
        bool RegisterWindow();

        /// <summary>
        /// Resets to initial state.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CleanState();

        /// <summary>
        /// Adds to delete list.
        /// </summary>
        [OperationContract]
        bool AddFilesOrDirectoriesToDelete(string[] paths);

        /// <summary>
        /// Removes from delete list.
        /// </summary>
        [OperationContract]
        bool RemoveFilesOrDirectoriesToDelete(string[] paths);

        /// <summary>
        /// Erases the specified files and folders in the deleteList;
        /// </summary>
        [OperationContract]
        void EraseFiles(long availableSize);

        /// <summary>
        /// Pauses the current operation.
        /// </summary>
        [OperationContract]
        void PauseErase();

        /// <summary>
        /// Resumes the Pausef operation.
        /// </summary>
        [OperationContract]
        void ResumeErase();

        /// <summary>
        /// Cancels the current operation.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void CancelErase();
    }

    [ServiceContract]
    internal interface ISecureEraseStarterService
    {
        [OperationContract]
        bool StartEraseService(String clientUserName, String clientId);

        [OperationContract(IsOneWay = true)]
        void CloseEraseService(String clientUserName, String clientId);

        [OperationContract(IsOneWay = true)]
        void ExecuteCustomAction(String clientUserName, String clientId, int actionId);
    }
}
