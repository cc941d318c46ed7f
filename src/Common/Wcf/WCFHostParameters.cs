using System;
using System.Linq;
using System.ServiceModel;

namespace Common.Wcf
{
    public enum WCFServiceName { Activation, CmpDataFiles, Logging, SecureEraseStarter, SecureEraseNTService, TrashMonitor, UsbMonitor }

    public class WCFUri
    {
        // one port a service name: Mono opens one listener per port
        public const int BasePort = 8730;
        // a host with a suffix (a drive, an erase client) gets a port of its own, the same in every process
        public const int SuffixBasePort = 9000;
        public const int SuffixPortCount = 1000;

        public WCFServiceName Name { get; set; }
        public string Suffix { get; set; }
        public string UserName { get; set; }

        public Uri Address
        {
            get { return new Uri(String.Format("net.tcp://localhost:{0}/CleanMyPC/{1}/{2}", Port, Name, Suffix)); }
        }

        private int Port
        {
            get
            {
                if (String.IsNullOrEmpty(Suffix))
                    return BasePort + (int)Name;
                uint hash = 2166136261;
                foreach (char c in Name + "/" + Suffix)
                    hash = (hash ^ c) * 16777619;
                return SuffixBasePort + (int)(hash % SuffixPortCount);
            }
        }

        public static string GetSuffixFromId(string id)
        {
            return new string(id.Select(c => Char.IsLetterOrDigit(c) ? c : '_').ToArray());
        }
    }

    public class WCFHostParameters
    {
        public Type ContractType { get; set; }
        public Type ServiceType { get; set; }
        public object ServiceSingletonInstance { get; set; }
        public WCFUri AssociatedWCFUri { get; set; }
        public ServiceHost CmpServiceHost { get; private set; }

        public static WCFHostParameters GetDefaultHostParameters(WCFServiceName name, string suffix)
        {
            return new WCFHostParameters() { AssociatedWCFUri = new WCFUri() { Name = name, Suffix = suffix } };
        }

        public void Start()
        {
            try
            {
                CmpServiceHost = ServiceSingletonInstance != null ? new ServiceHost(ServiceSingletonInstance) : new ServiceHost(ServiceType);
                CmpServiceHost.AddServiceEndpoint(ContractType, new NetTcpBinding(SecurityMode.None), AssociatedWCFUri.Address);
                CmpServiceHost.Open();
                CleanMyPCService.CleanMyPCService.Log("WCF host opened: " + AssociatedWCFUri.Address);
            }
            catch (Exception exc)
            {
                CleanMyPCService.CleanMyPCService.Log("WCF host failed to open: " + AssociatedWCFUri.Address + "\n" + exc);
            }
        }

        public void Close()
        {
            if (CmpServiceHost == null)
                return;
            try
            {
                CmpServiceHost.Close();
            }
            catch (Exception)
            {
                CmpServiceHost.Abort();
            }
        }
    }
}
