using CleanMyPC.Common;
using CleanMyPCService;
using CleanMyPCService.WCFServices;
using RegistryCleaner;
using SynError;
using System.ServiceModel;


namespace CleanMyPCService.WCFServices.TrashMonitor
{
    internal interface ITrashMonitorAppService
    {
        [OperationContract]
        void UpdateSize(long currentSize);

        [OperationContract]
        void CloseWindow();

        [OperationContract]
        void ProgressChanged(double currentProgress);

        [OperationContract]
        void CleanFinished(long cleanedSize, bool limitationDenied, bool securityDenied);
    }

    [ServiceContract(CallbackContract = typeof(ITrashMonitorAppService))]
    internal interface ITrashMonitorNTService
    {
        [OperationContract(IsOneWay = true)]
        void RegisterWindow();

        [OperationContract]
        void CleanTrashes(long availableSize);

        [OperationContract(IsOneWay = true)]
        void CancelCleanTrashes();
    }
}
