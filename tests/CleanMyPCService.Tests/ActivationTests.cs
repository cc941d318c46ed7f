using System.ServiceModel;
using System.Threading;
using Common.Wcf;
using CleanMyPCService.WCFServices.Activation;
using Xunit;

namespace CleanMyPCService.Tests
{
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ActivationWindow : IActivationAppService
    {
        public int ActivatedCount;

        public void OnActivated()
        {
            Interlocked.Increment(ref ActivatedCount);
        }
    }

    public class ActivationTests
    {
        // a front-end window that listens under this id; the answer of GetIsActivated tells the call is done
        private static IActivationNTService Listen(string id, ActivationWindow window)
        {
            IActivationNTService client = TestEnvironment.Connect<IActivationNTService>(WCFServiceName.Activation, "", window);
            client.AddReportActivatedListener(id);
            Assert.False(client.GetIsActivated());
            return client;
        }

        [Fact]
        public void ReportedActivationReachesEachListenerStillThere()
        {
            using (new RunningService())
            {
                ActivationWindow first = new ActivationWindow(), second = new ActivationWindow(), removed = new ActivationWindow();
                Listen("first", first);
                Listen("second", second);
                IActivationNTService removedClient = Listen("removed", removed);
                removedClient.RemoveReportActivatedListener("removed");
                removedClient.StartActivationProcess();
                Assert.False(removedClient.GetIsActivated());

                removedClient.ReportActivated();
                Assert.True(TestEnvironment.WaitUntil(() => first.ActivatedCount == 1 && second.ActivatedCount == 1));
                Assert.Equal(0, removed.ActivatedCount);
                Assert.True(TestEnvironment.WaitUntil(() => System.Array.IndexOf(TestEnvironment.ClientLines(), "CleanMyPC -ShowActivationWindow") >= 0));
            }
        }

        [Fact]
        public void ListenerReAddedUnderTheSameIdReplacesTheOldOne()
        {
            using (new RunningService())
            {
                ActivationWindow old = new ActivationWindow(), renewed = new ActivationWindow();
                Listen("window", old);
                Listen("window", renewed).ReportActivated();
                Assert.True(TestEnvironment.WaitUntil(() => renewed.ActivatedCount == 1));
                Thread.Sleep(500);
                Assert.Equal(0, old.ActivatedCount);
            }
        }
    }
}
