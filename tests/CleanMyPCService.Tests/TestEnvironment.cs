using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Common.Wcf;
using CleanMyPC.Common;
using CleanMyPC.Common.UpdateCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanMyPCService.Tests
{
    // the service as mono-service runs it, started and stopped by a test
    public class RunningService : CleanMyPCService, IDisposable
    {
        public RunningService()
        {
            UsbDrives.MediaFolder = TestEnvironment.MediaFolder;
            InternetHelper._systemTrackStats = TestEnvironment.TrackingAddress;
            File.Delete(TestEnvironment.ClientsLog);
            OnStart(new string[0]);
            // the recycle bins' first count done, so that what a test moves in comes through the watcher
            TestEnvironment.WaitUntil(() => CleanMyPCWacther.SizeComputed);
        }

        public new void Dispose()
        {
            OnStop();
        }
    }

    // a front-end window: the callbacks it received, in order
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RecordingWindow
    {
        public readonly List<string> Calls = new List<string>();

        protected void Add(string call)
        {
            lock (Calls)
                Calls.Add(call);
        }

        public bool Received(string call)
        {
            lock (Calls)
                return Calls.Contains(call);
        }
    }

    public class Cleanup : IDisposable
    {
        private readonly System.Action action;

        public Cleanup(System.Action action)
        {
            this.action = action;
        }

        public void Dispose()
        {
            action();
        }
    }

    public static class TestEnvironment
    {
        public static readonly string DataFolder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ClientsLog = Path.Combine(DataFolder, "clients.log");
        public static readonly string MediaFolder = Path.Combine(DataFolder, "media");
        public const string TrackingAddress = "http://127.0.0.1:8791/track/";

        public static T Connect<T>(WCFServiceName name, string suffix, object callback = null)
        {
            Uri address = WCFHostParameters.GetDefaultHostParameters(name, suffix).AssociatedWCFUri.Address;
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            ChannelFactory<T> factory = callback == null ? new ChannelFactory<T>(binding, new EndpointAddress(address))
                : new DuplexChannelFactory<T>(new InstanceContext(callback), binding, new EndpointAddress(address));
            return factory.CreateChannel();
        }

        // writes UserSettings.xml with these elements; disposing deletes it
        public static IDisposable UseSettings(string elements)
        {
            string path = Path.Combine(DataFolder, "UserSettings.xml");
            File.WriteAllText(path, "<UserSettings>" + elements + "</UserSettings>");
            UserSettings.Current.Refresh();
            return new Cleanup(() => { File.Delete(path); UserSettings.Current.Refresh(); });
        }

        // a new empty folder whose path is lower-case, as CleanMyPCWacther takes paths
        public static string NewFolder()
        {
            string path = Path.Combine(Path.GetTempPath(), "cmpc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        // a file of that size moved into the folder, as a deletion into a recycle bin does
        public static string MoveInFile(string folder, string name, int size)
        {
            string staged = Path.Combine(NewFolder(), name);
            File.WriteAllBytes(staged, new byte[size]);
            File.Move(staged, Path.Combine(folder, name));
            return Path.Combine(folder, name);
        }

        // what a watcher's private timer does when it comes due, for the timers of minutes and hours
        public static void FireTimer(object watcher)
        {
            Timer timer = (Timer)watcher.GetType().GetField("updateTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(watcher);
            timer.Change(0, Timeout.Infinite);
        }

        public static string[] ClientLines()
        {
            return File.Exists(ClientsLog) ? File.ReadAllLines(ClientsLog) : new string[0];
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }
    }
}
