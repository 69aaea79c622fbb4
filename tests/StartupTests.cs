/*
 * Checks that a started LicenceManager answers on both of its ports: a line client must get a
 * welcome line on the tcp port, and the web port must serve the licence state JSON. The second
 * test blocks each port in turn with a TcpListener. It expects StartServer to throw, with the
 * inner exception naming the server that failed, and IsRunning to stay false. It then expects
 * WebServerStarter.Start to return false, and not hang, when its web server is disposed during
 * start.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EmbedIO;
using NormeVex;
using NormeVex.WebServer;
using Xunit;

namespace Security.Tests
{
    public class StartupTests
    {
        [Fact]
        public void StartedManagerWelcomesTcpClientsAndAnswersOnTheWebPort()
        {
            LicServerParams licServerParams = TestInstance.Use("startup");

            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();

                using (var client = new LineClient(licServerParams.PortNr))
                {
                    Assert.StartsWith("100:WELCOME", client.ReadLine());
                }
                Assert.Contains("\"licenceStatus\":", TestInstance.Get(licServerParams.WebUIPort, "/api/licence/state"));
            }
        }

        [Fact]
        public async Task StartFailsAndLeavesTheServerStoppedWhenAPortIsTaken()
        {
            LicServerParams licServerParams = TestInstance.Use("porttaken");
            // Only the tcp port is blocked at first, so the start fails on the line server while
            // the web port is still free.
            var blocker = new TcpListener(IPAddress.Any, licServerParams.PortNr);
            blocker.Start();
            try
            {
                using (var licenceManager = new LicenceManager())
                {
                    var exception = Assert.Throws<Exception>(() => licenceManager.StartServer());
                    Assert.Equal("The tcp server could not be started.", exception.InnerException.Message);
                    Assert.False(licenceManager.IsRunning);

                    // The same manager is started again after the ports swap, so a failed start is
                    // shown to leave it able to try again.
                    blocker.Stop();
                    blocker = new TcpListener(IPAddress.Any, licServerParams.WebUIPort);
                    blocker.Start();
                    exception = Assert.Throws<Exception>(() => licenceManager.StartServer());
                    Assert.Equal("The web server could not be started.", exception.InnerException.Message);
                    Assert.False(licenceManager.IsRunning);
                }

                // A web server stopped while it loads ends its start with false once its run ends.
                var webServer = new EmbedIO.WebServer(options => options.WithUrlPrefix($"http://*:{TestInstance.FreePort()}/"));
                webServer.StateChanged += (sender, e) =>
                {
                    if (e.NewState == WebServerState.Loading)
                    {
                        webServer.Dispose();
                    }
                };
                using (var starter = new WebServerStarter(webServer))
                {
                    Task<bool> start = Task.Run(() => starter.Start());
                    // The result of WaitUntil is ignored, since the wait only gives the run up to
                    // 5 seconds to reach Listening before the second Dispose.
                    TestInstance.WaitUntil(() => webServer.State == WebServerState.Listening, 5);
                    webServer.Dispose();
                    // Racing Start against a 5000 ms delay turns a hung start into a failed
                    // assertion instead of a test that never ends.
                    Assert.Same(start, await Task.WhenAny(start, Task.Delay(5000)));
                    Assert.False(await start);
                }
            }
            finally
            {
                // blocker holds whichever listener was started last: the tcp one if an assertion
                // failed early, otherwise the web one.
                blocker.Stop();
            }
        }
    }
}
