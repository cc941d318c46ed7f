using System;
using System.IO;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Web;
using CleanMyPC.Common.UpdateCore;
using CleanMyPCService.WCFServices.Logging;
using Common.Wcf;
using Xunit;

namespace CleanMyPCService.Tests
{
    public class TrackingTests
    {
        // the message shape that SendStoredMessages parses
        private static string Message(string json)
        {
            return "trackStatsUrl=http://tracker/event?&trackData=" + HttpUtility.UrlEncode(json);
        }

        private static string[] Bodies(string path)
        {
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        [Fact]
        public void MessagesKeptWhileTheServerIsDownArriveTogetherWithAHash()
        {
            string bodiesPath = Path.Combine(TestEnvironment.NewFolder(), "tracking.log");
            TrackingServer.TrackingServer server = new TrackingServer.TrackingServer(TestEnvironment.TrackingAddress, bodiesPath);
            string serviceLog = Path.Combine(TestEnvironment.DataFolder, "CleanMyPCService.log");
            long logLength = File.Exists(serviceLog) ? new FileInfo(serviceLog).Length : 0;
            using (new RunningService())
            {
                ILoggingService client = TestEnvironment.Connect<ILoggingService>(WCFServiceName.Logging, "");
                client.SendMassegeInPostData("", Message("{\"event\": 1}"));
                Assert.True(TestEnvironment.WaitUntil(() => File.ReadAllText(serviceLog).Substring((int)logLength).Contains("InternetHelper: POST to " + TestEnvironment.TrackingAddress + " failed")));
                server.Start();
                try
                {
                    client.SendMassegeInPostData("", Message("{\"event\": 2}"));
                    Assert.True(TestEnvironment.WaitUntil(() => Bodies(bodiesPath).Length == 1));
                    NameValueCollection body = HttpUtility.ParseQueryString(Bodies(bodiesPath)[0]);
                    Assert.Equal("http://tracker/event", body["url"]);
                    Assert.Equal("[{\"event\":1},{\"event\":2}]", body["encodedJsonData"]);
                    Assert.Equal(InternetHelper.CalculateHashForTrack(body["encodedJsonData"], body["url"]), body["hash"]);

                    client.SendMassegeInPostData("", "trackStatsUrl=http://tracker/event?no track data");
                    Thread.Sleep(2000);
                    Assert.Single(Bodies(bodiesPath));
                }
                finally
                {
                    server.Stop();
                }
            }
        }

        [Fact]
        public void MessagesAreKeptUntilTheServerAnswersTrue()
        {
            string bodiesPath = Path.Combine(TestEnvironment.NewFolder(), "tracking.log");
            TrackingServer.TrackingServer server = new TrackingServer.TrackingServer(TestEnvironment.TrackingAddress, bodiesPath) { Answer = "false" };
            server.Start();
            try
            {
                InternetHelper._systemTrackStats = TestEnvironment.TrackingAddress;
                LoggingService service = new LoggingService();
                service.SendMassegeInPostData("", Message("{\"event\": 1}"));
                Assert.True(TestEnvironment.WaitUntil(() => Bodies(bodiesPath).Length >= 1));
                Thread.Sleep(1000);
                server.Answer = "true";
                service.SendMassegeInPostData("", Message("{\"event\": 2}"));
                Assert.True(TestEnvironment.WaitUntil(() => Bodies(bodiesPath).Last().Contains("%7b%22event%22%3a2%7d")));
                Assert.Contains("%5b%7b%22event%22%3a1%7d%2c%7b%22event%22%3a2%7d%5d", Bodies(bodiesPath).Last());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
