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
    }
}
