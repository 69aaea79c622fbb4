using System;
using System.Net;
using System.Net.Sockets;
using NormeVex;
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
        public void StartFailsAndLeavesTheServerStoppedWhenAPortIsTaken()
        {
            LicServerParams licServerParams = TestInstance.Use("porttaken");
            var blocker = new TcpListener(IPAddress.Any, licServerParams.PortNr);
            blocker.Start();
            try
            {
                using (var licenceManager = new LicenceManager())
                {
                    var exception = Assert.Throws<Exception>(() => licenceManager.StartServer());
                    Assert.Equal("The tcp server could not be started.", exception.InnerException.Message);
                    Assert.False(licenceManager.IsRunning);

                    blocker.Stop();
                    blocker = new TcpListener(IPAddress.Any, licServerParams.WebUIPort);
                    blocker.Start();
                    exception = Assert.Throws<Exception>(() => licenceManager.StartServer());
                    Assert.Equal("The web server could not be started.", exception.InnerException.Message);
                    Assert.False(licenceManager.IsRunning);
                }
            }
            finally
            {
                blocker.Stop();
            }
        }
    }
}
