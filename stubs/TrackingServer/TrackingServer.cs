// Stand-in for the tracking server: an HTTP server on 127.0.0.1 that appends each POST body
// as one line to a file and answers "true".
// Run: mono TrackingServer.exe http://127.0.0.1:8790/track/ tracking.log
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace TrackingServer
{
    public class TrackingServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string bodiesPath;

        public string Answer { get; set; } = "true";

        public TrackingServer(string prefix, string bodiesPath)
        {
            listener.Prefixes.Add(prefix);
            this.bodiesPath = bodiesPath;
        }

        static void Main(string[] args)
        {
            new TrackingServer(args[0], args[1]).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                using (StreamReader reader = new StreamReader(context.Request.InputStream))
                    File.AppendAllText(bodiesPath, reader.ReadToEnd() + Environment.NewLine);
                byte[] answer = Encoding.UTF8.GetBytes(Answer);
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }
    }
}
