using CleanMyPC.Common;
using CleanMyPCService;
using CleanMyPCService.ReminderWatchers;
using System.ServiceModel;

namespace CleanMyPCService.WCFServices.Activation
{
    public interface IActivationAppService
    {
        /// <summary>
        /// Called when the user finishes the registration or purchases.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void OnActivated();
    }

    /// <summary>
    /// Clients must implement IActivationAppService to receive OnActivated. Every operation except
    /// GetIsActivated is one-way, so callers get no result or fault back.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IActivationAppService))]
    internal interface IActivationNTService
    {
        [OperationContract(IsOneWay = true)]
        void StartActivationProcess();

        [OperationContract(IsOneWay = true)]
        void AddReportActivatedListener(string Id);

        [OperationContract(IsOneWay = true)]
        void RemoveReportActivatedListener(string Id);

        /// <summary>
        /// Indicates that the user finishes the registration or purchase.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void ReportActivated();

        /// <summary>
        /// Gets <b>true</b> if the user finishes the registration or purchase.
        /// </summary>
        [OperationContract]
        bool GetIsActivated();
    }
}
