using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace CleanMyPC.Common.UpdateCore
{
    public class InternetEventArgs : EventArgs
    {
        public Stream Response { get; set; }
    }

    public class InternetHelper
    {
        public static string _systemTrackStats = ConfigurationManager.AppSettings["SystemTrackStats"];

        public event EventHandler<InternetEventArgs> RequestCompleted;

        public static string CalculateHashForTrack(string data, string url)
        {
            using (MD5 md5 = MD5.Create())
                return String.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(data + url)).Select(b => b.ToString("x2")));
        }

        public void SendPOSTRequestWithResponse(string url, byte[] data, bool isBlockingRequest)
        {
            if (isBlockingRequest)
                SendPOSTRequest(url, data);
            else
                new Thread(() => SendPOSTRequest(url, data)) { IsBackground = true, Name = "CMS: POST request" }.Start();
        }

        private void SendPOSTRequest(string url, byte[] data)
        {
            MemoryStream response = null;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                    response = new MemoryStream(client.UploadData(url, "POST", data));
                }
            }
            catch (Exception exc)
            {
                CleanMyPCService.CleanMyPCService.Log("InternetHelper: POST to " + url + " failed: " + exc.Message);
            }
            RequestCompleted?.Invoke(this, new InternetEventArgs() { Response = response });
        }
    }
}
