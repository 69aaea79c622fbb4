/*
 * Drives LicenceManager through its licence sources against the stubs, which never grant a
 * licence, and checks how each refusal is recorded in the current state, the event log and the
 * seat rules. Each test first calls TestInstance.Use with its own name and then works through one
 * LicenceManager in a using block. The tests cover switching the source between the USB key and
 * the web licence server, the 7200-minute life of the local licence file, and a forced minute
 * check that stops the TCP server while the web console stays up.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using NormeVex;
using NormeVex.LicenceFile;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The licence sources run to their refusal: the USB key is not found, the decryptor and the
    /// web licence server refuse.
    /// </summary>
    public class LicenceTests
    {
        [Fact]
        public void KeyAndWebSourcesEndInErrorWithTheRefusalRecordedAndTheSeatsLocked()
        {
            TestInstance.Use("sources");
            using (var licenceManager = new LicenceManager())
            {
                // A rule for FD95 is configured before the check, so the empty rule list asserted
                // below shows that the failed check leaves no seats open.
                TestInstance.ConfigureSeats("sources", "LC_FD95=1\r\n");
                Assert.Equal(LicFileState.Error, licenceManager.GetLicenceInformation(out _));
                LicFileStateContainer state = LicFileStateContainerList.Instance.GetCurrent();
                // The state names the USB key source, whose stub finds no key, together with the
                // error.
                Assert.Equal((LicFileSource.LannozoKey, LicFileState.Error), (state.Source, state.State));
                Assert.NotNull(state.Exception);
                Assert.Empty(ClientBouncer.Instance.Rules);

                TestInstance.ConfigureSeats("sources", "LC_FD95=1\r\n");
                // The source is switched while the server is stopped; the web service stub answers
                // GetLicence with a general refusal.
                licenceManager.LicenceSource = LicFileSource.LannozoWebLicenceServer;
                Assert.Equal(LicFileState.Error, licenceManager.GetLicenceInformation(out _));
                state = licenceManager.CurrentLicFileState;
                // The manager's current state must be the very object that the shared state list
                // reports.
                Assert.Same(state, LicFileStateContainerList.Instance.GetCurrent());
                Assert.Equal((LicFileSource.LannozoWebLicenceServer, LicFileState.Error), (state.Source, state.State));
                // The stub's own refusal text is not passed on; the state carries this fixed
                // German message, which says that no licence could be obtained from the licence
                // server.
                Assert.Equal("Vom Lizenzserver konnte keine Lizenz bezogen werden.", state.Exception.Message);
                Assert.Empty(ClientBouncer.Instance.Rules);

                LicFileManager licFileManager = licenceManager.LicFileManager;
                File.WriteAllText(licFileManager.LocalLicenceFileName, "licence");
                licFileManager.LannozoLicenceServiceKeyContainerStore.Save("token");
                // With a licence file and a token in place, this switch is meant to make the web
                // service throw its expired exception, which must delete both files.
                licFileManager.ThrowsLannozoWebLicenceManagerLannozoLicenceServiceLicenceExpiredException = true;
                Assert.Equal(LicFileState.Error, licenceManager.GetLicenceInformation(out _));
                Assert.Equal("Die Lizenz ist abgelaufen.", licenceManager.CurrentLicFileState.Exception.Message);
                Assert.False(File.Exists(licFileManager.LocalLicenceFileName));
                Assert.False(File.Exists(licFileManager.LocalTokenFileName));
            }
        }

        [Fact]
        public void LocalLicenceFileExpiresAfter7200MinutesAndOnlyAFreshOneIsDecryptedAfterAFailedFetch()
        {
            TestInstance.Use("grace");
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.SerialNumber = "0815";
                licenceManager.StartServer();
                licenceManager.StopServer();
                string licenceFile = licenceManager.LicFileManager.LocalLicenceFileName;

                // No licence file exists yet, so it counts as expired, and the check must fail
                // without trying the decryptor.
                Assert.True(licenceManager.GetLicenceFileExpiryInformation().IsExpired);
                Assert.Equal(LicFileState.Error, licenceManager.GetLicenceInformation(out _));
                Assert.DoesNotContain("decrypt", licenceManager.CurrentLicFileState.Exception.Message);

                // A file written two days ago is still valid: 7200 minutes are five days, so it
                // expires at lastWrite plus five days, three days from now.
                DateTime lastWrite = DateTime.UtcNow.AddDays(-2);
                File.WriteAllText(licenceFile, "licence");
                File.SetLastWriteTimeUtc(licenceFile, lastWrite);
                LicFileExpiryInformation expiry = licenceManager.GetLicenceFileExpiryInformation();
                Assert.True(expiry.IsValid);
                Assert.Equal(lastWrite.AddMinutes(7200), expiry.ExpiryDateTimeUtc);

                // A valid file goes to the decryptor, whose stub returns 0, which shows up as "Err
                // 0"; the serial number is still reported.
                Assert.Equal(LicFileState.Error, licenceManager.GetLicenceInformation(out string serialNumber));
                Assert.Equal("0815", serialNumber);
                Assert.StartsWith("Could not decrypt licence file. Err 0 /", licenceManager.CurrentLicFileState.Exception.Message);
                // The failed decryption leaves the write time alone, so a failed fetch does not
                // extend the file's life.
                Assert.Equal(lastWrite, File.GetLastWriteTimeUtc(licenceFile));

                // Five days and one minute are 7201 minutes, one past the limit, so the file is
                // expired and is neither decrypted nor deleted.
                File.SetLastWriteTimeUtc(licenceFile, DateTime.UtcNow.AddDays(-5).AddMinutes(-1));
                Assert.True(licenceManager.GetLicenceFileExpiryInformation().IsExpired);
                Assert.Equal(LicFileState.Error, licenceManager.GetLicenceInformation(out _));
                Assert.DoesNotContain("decrypt", licenceManager.CurrentLicFileState.Exception.Message);
                Assert.True(File.Exists(licenceFile));
            }
        }

        [Fact]
        public void ForcedMinuteCheckThatFailsStopsTheTcpServerAndLeavesTheWebConsoleUpUntilTheServiceStops()
        {
            LicServerParams licServerParams = TestInstance.Use("minutecheck");
            // Counts the event log files that record a lost licence; without a log folder the
            // count is 0.
            Func<int> lostEntries = () => Directory.Exists(EventLogFolder)
                ? Directory.GetFiles(EventLogFolder, "*.log", SearchOption.AllDirectories).Count(file => File.ReadAllText(file).Contains("Lannozo-Licence lost."))
                : 0;
            int lostEntriesBefore = lostEntries();

            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                Assert.True(licenceManager.IsRunning);

                // Writes the force file that the minute check looks for.
                licenceManager.ForceLicenceUpdate();
                Assert.True(licenceManager.IsForceLicenceUpdateFileExists());

                // The check fails against the stubs, so the TCP server must stop within the wait's
                // limit of 20, consuming the force file and logging one loss, while the web
                // console still serves the error state.
                Assert.True(TestInstance.WaitUntil(() => !licenceManager.IsRunning, 20));
                Assert.False(licenceManager.IsForceLicenceUpdateFileExists());
                Assert.Equal(LicFileState.Error, licenceManager.CurrentLicFileState.State);
                Assert.Equal(lostEntriesBefore + 1, lostEntries());
                Assert.Contains("\"licenceFileState\":\"Error\"", TestInstance.Get(licServerParams.WebUIPort, "/api/licence/state"));

                // Stopping the service then stops the web console and the minute check too.
                licenceManager.StopServer();
                Assert.Throws<WebException>(() => TestInstance.Get(licServerParams.WebUIPort, "/api/licence/state"));
                // A new force file is still there after three seconds, since no minute check runs
                // to consume it.
                licenceManager.ForceLicenceUpdate();
                Thread.Sleep(3000);
                Assert.True(licenceManager.IsForceLicenceUpdateFileExists());
            }
        }

        /// <summary>
        /// The variable has the form local:&lt;folder&gt; and the prefix is cut off, so
        /// local:/var/ev gives /var/ev; an unset variable gives an empty string.
        /// </summary>
        private static string EventLogFolder => Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE")?.Substring("local:".Length) ?? string.Empty;
    }
}
