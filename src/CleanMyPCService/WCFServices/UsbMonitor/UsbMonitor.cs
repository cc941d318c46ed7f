/*
 * Declares a duplex WCF pair for a monitor window: the client registers, starts or cancels
 * cleaning and adds to an ignore list, while the service pushes progress, results and a close
 * request back through the callback.
 */
using CleanMyPC.Common;
using CleanMyPCService;
using CleanMyPCService.WCFServices;
using RegistryCleaner;
using System.ServiceModel;


namespace CleanMyPCService.WCFServices.UsbMonitor
{
    internal interface IUsbMonitorAppService
    {
        [OperationContract(IsOneWay = true)]
        void ProgressChanged(double currentProgress);

        [OperationContract(IsOneWay = true)]
        void CleanFinished(long cleanedSize, int numberOfCleanedItems, bool limitationDenied, bool securityDenied);

        [OperationContract(IsOneWay = true)]
        void CloseWindow();
    }

    [ServiceContract(CallbackContract = typeof(IUsbMonitorAppService))]
    internal interface IUsbMonitorNTService
    {
        /// <summary>
        /// Request-reply, so the client gets a success flag from registration.
        /// </summary>
        [OperationContract]
        bool RegisterWindow();

        [OperationContract]
        void CleanTrashes(long availableSize);

        [OperationContract(IsOneWay = true)]
        void CancelCleanTrashes();

        [OperationContract]
        void AddToIgnoreList();
    }
}
