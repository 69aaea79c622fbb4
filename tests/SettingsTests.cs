/*
 * Checks how server and licence file settings persist. LicServerParams.Load reads the parameter
 * file back and falls back to defaults for a missing file or for empty values. LicenceManager's
 * setters write through to that file while the server is stopped and throw while it runs, and
 * RemoveLicence restores the defaults. LicFileParams keep a checksum that a changed count breaks.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NormeVex;
using NormeVex.LicenceFile;
using Xunit;

namespace Security.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ServerParamsFallBackToDefaultsAndSurviveSaveAndLoad()
        {
            TestInstance.Use("params");
            // Without the file, Load gives the defaults asserted below.
            File.Delete(LicServerParams.PathFileName);
            LicServerParams defaults = LicServerParams.Load();
            Assert.Equal((4103, 4141, "DE", 15, true, LicFileSource.LannozoKey),
                (defaults.PortNr, defaults.WebUIPort, defaults.WebUiLanguageIsoCode, defaults.WebUiItemsPerPage, defaults.WebUiShowUtcTime, defaults.LicenceSource));

            new LicServerParams
            {
                PortNr = 2001, WebUIPort = 2002, SerialNumber = "0815", LicenceKey = "key",
                LicenceSource = LicFileSource.LannozoWebLicenceServer, WebUiLanguageIsoCode = "RU", WebUiItemsPerPage = 3, WebUiShowUtcTime = false,
            }.Save();
            LicServerParams loaded = LicServerParams.Load();
            Assert.Equal((2001, 2002, "0815", "key", LicFileSource.LannozoWebLicenceServer, "RU", 3, false),
                (loaded.PortNr, loaded.WebUIPort, loaded.SerialNumber, loaded.LicenceKey, loaded.LicenceSource, loaded.WebUiLanguageIsoCode, loaded.WebUiItemsPerPage, loaded.WebUiShowUtcTime));

            // An empty language and zero items per page are replaced by the defaults DE and 15.
            File.WriteAllText(LicServerParams.PathFileName, "<LicServerParams><WebUiLanguageIsoCode></WebUiLanguageIsoCode><WebUiItemsPerPage>0</WebUiItemsPerPage></LicServerParams>");
            loaded = LicServerParams.Load();
            Assert.Equal(("DE", 15), (loaded.WebUiLanguageIsoCode, loaded.WebUiItemsPerPage));
        }

        [Fact]
        public void ManagerSettersSaveWhileStoppedAndThrowWhileRunning()
        {
            LicServerParams licServerParams = TestInstance.Use("setters");
            using (var licenceManager = new LicenceManager())
            {
                // The PortNr of 1 here is overridden by the port setter below, as the saved port
                // shows.
                licenceManager.WulimaSettings = new WulimaSettings { PortNr = 1, WebUIActive = true, WebUIPort = licServerParams.WebUIPort };
                // The setter accepts 1 to 32767, so 0 and 32768 are rejected below.
                int port = FreePortUpTo32767();
                licenceManager.PortNr = port;
                licenceManager.SerialNumber = "0815";
                licenceManager.LicenceKey = "key";
                licenceManager.LicenceSource = LicFileSource.LannozoWebLicenceServer;
                Assert.Throws<ArgumentOutOfRangeException>(() => licenceManager.PortNr = 0);
                Assert.Throws<ArgumentOutOfRangeException>(() => licenceManager.PortNr = 32768);

                // Load reads the file back, so each setter must have saved at once while the
                // server was stopped.
                LicServerParams saved = LicServerParams.Load();
                Assert.Equal((port, licServerParams.WebUIPort, "0815", "key", LicFileSource.LannozoWebLicenceServer),
                    (saved.PortNr, saved.WebUIPort, saved.SerialNumber, saved.LicenceKey, saved.LicenceSource));

                licenceManager.StartServer();
                // While running, every setter throws, even one that sets the port to its current
                // value.
                Assert.Throws<ApplicationException>(() => licenceManager.PortNr = port);
                Assert.Throws<ApplicationException>(() => licenceManager.SerialNumber = "1");
                Assert.Throws<ApplicationException>(() => licenceManager.LicenceKey = "1");
                Assert.Throws<ApplicationException>(() => licenceManager.LicenceSource = LicFileSource.LannozoKey);
                Assert.Throws<ApplicationException>(() => licenceManager.WulimaSettings = new WulimaSettings());
            }
        }

        [Fact]
        public void RemoveLicenceIsRefusedWhileRunningAndOtherwiseLogsOutAndRestoresTheDefaults()
        {
            LicServerParams licServerParams = TestInstance.Use("remove");
            licServerParams.LicenceSource = LicFileSource.LannozoWebLicenceServer;
            licServerParams.SerialNumber = "0815";
            licServerParams.Save();
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                Assert.ThrowsAny<Exception>(() => licenceManager.RemoveLicence());
                licenceManager.StopServer();

                LicFileManager licFileManager = licenceManager.LicFileManager;
                File.WriteAllText(licFileManager.LocalLicenceFileName, "licence");
                licFileManager.LannozoLicenceServiceKeyContainerStore.Save("token");
                // The web logout stub answers "not successful", yet the token file is removed, the
                // licence file stays and the parameters return to their defaults.
                licenceManager.RemoveLicence();

                Assert.False(File.Exists(licFileManager.LocalTokenFileName));
                Assert.True(File.Exists(licFileManager.LocalLicenceFileName));
                LicServerParams saved = LicServerParams.Load();
                Assert.Equal((4103, string.Empty, LicFileSource.LannozoKey), (saved.PortNr, saved.SerialNumber, saved.LicenceSource));
            }
        }

        [Fact]
        public void LicFileParamsSurviveSaveAndLoadAndTheirChecksumDetectsAChange()
        {
            // A fixed name in the temp folder, so each run overwrites the file.
            string fileName = Path.Combine(Path.GetTempPath(), "licfileparams.xml");
            new LicFileParams(5, "0815").Save(fileName);

            LicFileParams loaded = LicFileParams.Load(fileName);
            Assert.Equal((5, "0815", true), (loaded.LicenceCount, loaded.SerialNumber, loaded.VerifyChkSum()));

            // Changing the count after loading means the stored checksum no longer matches.
            loaded.LicenceCount = 6;
            Assert.False(loaded.VerifyChkSum());
        }

        private static int FreePortUpTo32767()
        {
            // Starts at a random port from 20000 to 29999 and counts up until one can be bound,
            // keeping below the setter's limit of 32767.
            for (int port = new Random().Next(20000, 30000); ; port++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Any, port);
                    listener.Start();
                    listener.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }
    }
}
