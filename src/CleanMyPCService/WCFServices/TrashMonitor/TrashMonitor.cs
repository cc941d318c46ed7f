/*
 * Declares a duplex WCF pair for trash cleaning: the client calls the service contract, and the
 * service reports size, progress and completion through the callback interface.
 */
using CleanMyPC.Common;
using CleanMyPCService;
using CleanMyPCService.WCFServices;
using RegistryCleaner;
using System.ServiceModel;


namespace CleanMyPCService.WCFServices.TrashMonitor
{
    internal interface ITrashMonitorAppService
    {
        [OperationContract(IsOneWay = true)]
        void UpdateSize(long currentSize);

        [OperationContract(IsOneWay = true)]
        void CloseWindow();

        [OperationContract(IsOneWay = true)]
        void ProgressChanged(double currentProgress);

        [OperationContract(IsOneWay = true)]
        void CleanFinished(long cleanedSize, bool limitationDenied, bool securityDenied);
    }

    [ServiceContract(CallbackContract = typeof(ITrashMonitorAppService))]
    internal interface ITrashMonitorNTService
    {
        [OperationContract(IsOneWay = true)]
        void RegisterWindow();

        /// <summary>
        /// Not one-way, so the caller waits for this call to return, unlike the registration and
        /// cancel calls.
        /// </summary>
        [OperationContract]
        void CleanTrashes(long availableSize);

        [OperationContract(IsOneWay = true)]
        void CancelCleanTrashes();
    }
}
