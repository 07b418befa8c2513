/*
 * Checks against the shared running program that both net.tcp endpoints answer Ping, and that a
 * manager stopped without Init still lets WaitForShutdown return.
 */
using System.Threading.Tasks;
using Xunit;

namespace BisClientProxyWcfServer.Tests
{
    [Collection("Program")]
    public class ProgramTests
    {
        [Fact]
        public void BothEndpointsAnswerPing()
        {
            using (var client = new TestClient())
            {
                Assert.Equal(ProgramFixture.ClientProxyAddress.Port + 2, ProgramFixture.AlarmAddress.Port);
                Assert.True(client.Proxy.Ping(1));
                Assert.True(client.Alarms.Ping(2));
            }
        }

        [Fact]
        public void StopAfterAFailedInitEndsTheProgram()
        {
            var manager = new ManagerMain();
            try
            {
                manager.OnStop();
                // Runs on a task, so a hang fails the test after 10 s instead of blocking the run.
                Assert.True(Task.Run(() => manager.WaitForShutdown()).Wait(10000));
            }
            finally
            {
                // The static flag is reset so that later tests do not see it as shut down.
                PushService.IsShutdown = false;
            }
        }
    }
}
