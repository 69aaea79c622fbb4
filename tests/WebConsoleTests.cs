/*
 * Drives the web console of a running LicenceManager over HTTP, using line clients to create
 * sessions, and checks the HTML and JSON it returns. The pages covered are the index (server
 * facts, seat rules, paged and searchable user log), client details, licence state history,
 * preferences, the licence state and update API, the debug page and API, and the static script and
 * stylesheet. Each test resets its own instance first, so no user log, settings or ports carry
 * over. Settings a test needs, such as one item per page, are saved before the manager is created.
 */
using System;
using System.Linq;
using NormeVex;
using TorsaNix;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The web console of a started LicenceManager, through its LicManagerWebServer.
    /// </summary>
    public class WebConsoleTests
    {
        [Fact]
        public void IndexShowsServerInformationRulesAndASearchableAndPagedUserLog()
        {
            LicServerParams licServerParams = TestInstance.Use("index");
            // With one item per page, two log entries spill onto a second page, which the paging
            // links below depend on.
            licServerParams.WebUiItemsPerPage = 1;
            licServerParams.Save();
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                // For FD95, -1 is expected to show as unbegrenzt in the rules table, and 2 for
                // FDXP to show as its limit.
                TestInstance.ConfigureSeats("index", "LC_FD95=-1\r\nLC_FDXP=2\r\n");
                using (var first = new LineClient(licServerParams.PortNr))
                using (var second = new LineClient(licServerParams.PortNr))
                {
                    // Both welcome lines are read first, so each Ask below returns the login
                    // answer rather than the greeting.
                    first.ReadLine();
                    second.ReadLine();
                    first.Ask("200:FIRST@FD95 1.0");
                    second.Ask("200:SECOND@FDXP 1.0");

                    string index = TestInstance.Get(licServerParams.WebUIPort, "/");
                    Assert.Contains("<title>Lizenzmanager</title>", index);
                    // Log order is login order, so FIRST comes before SECOND here, while the page
                    // lists newest first.
                    Assert.Equal(new[] { "FIRST@FD95 1.0", "SECOND@FDXP 1.0" }, LicenceUserList.Instance.Select(user => user.Name));
                    // German labels are expected because this fresh instance has no saved
                    // language. The serial number cell is empty because none was set.
                    foreach (string row in new[] { "Software</th><td>NormeVex", "Version</th><td>1.0.0", "Instanzname</th><td>index", "Seriennummer</th><td></td>",
                        "Portnummer</th><td>" + licServerParams.PortNr, "Lizenzquelle</th><td>LannozoKey", "Lizenzlaufzeit</th><td>abgelaufen",
                        "Dienstlaufzeit</th><td>00 Tage 00 Stunden", "Aktive Sitzungen</th><td>2</td>" })
                    {
                        Assert.Contains("<tr><th>" + row, index);
                    }
                    // Each rule has one session, so the middle column is 1, and the last column
                    // shows the limit.
                    Assert.Contains("<tr><td>FD95</td><td>1</td><td>unbegrenzt</td></tr>", index);
                    Assert.Contains("<tr><td>FDXP</td><td>1</td><td>2</td></tr>", index);
                    // With one item per page, page 1 holds only the newer login, SECOND, and FIRST
                    // moves to page 2 behind the link.
                    Assert.Contains("SECOND@FDXP", index);
                    Assert.DoesNotContain("FIRST@FD95", index);
                    Assert.Contains("href=\"/page/2\"", index);

                    string secondPage = TestInstance.Get(licServerParams.WebUIPort, "/page/2");
                    Assert.Contains("FIRST@FD95", secondPage);
                    Assert.Contains("href=\"/page/1\"", secondPage);

                    // The clientsearch filter leaves only FIRST, and its row links to the details
                    // page by the session's internal Id.
                    string search = TestInstance.Get(licServerParams.WebUIPort, "/?clientsearch=FIRST");
                    Assert.Contains("FIRST@FD95", search);
                    Assert.DoesNotContain("SECOND@FDXP", search);
                    string clientId = LicenceUserList.Instance.Single(user => user.Name.StartsWith("FIRST")).InternalClientDetails.Id.ToString();
                    Assert.Contains($"href=\"/client/details/{clientId}\"", search);
                }
            }
        }

        [Fact]
        public void ClientDetailsShowTheNameAsSentAndTheDisconnectReasonInWords()
        {
            LicServerParams licServerParams = TestInstance.Use("details");
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                using (var client = new LineClient(licServerParams.PortNr))
                {
                    client.ReadLine();
                    // The bare "200:" has no name, and the details page is expected to show the
                    // session as STRANGER.
                    client.Ask("200:");
                }
                // The client was disposed just above, and the logout is stamped later, so it is
                // polled for.
                Assert.True(TestInstance.WaitUntil(() => LicenceUserList.Instance.Single().LogOutTime != DateTime.MinValue));

                string details = TestInstance.Get(licServerParams.WebUIPort, "/client/details/" + LicenceUserList.Instance.Single().InternalClientDetails.Id);
                Assert.Contains("<title>Benutzerdetails</title>", details);
                Assert.Contains("<td>STRANGER</td>", details);
                Assert.Contains("<td>Die Kommunikation wurde beendet.</td>", details);
                // An unknown Guid is expected to return a page saying nicht verfügbar, not an
                // error status, since Get would throw on one.
                Assert.Contains("<p>nicht verfügbar</p>", TestInstance.Get(licServerParams.WebUIPort, "/client/details/" + Guid.NewGuid()));

                // A name with Liquid markup is shown as sent, and the idle sweep closes a client whose
                // last protocol is older than 16 minutes.
                TestInstance.ConfigureSeats("details", "LC_FD95=-1\r\n");
                using (var idle = new LineClient(licServerParams.PortNr))
                {
                    idle.ReadLine();
                    // The page must show this Liquid markup literally, not evaluated to 8.
                    idle.Ask("200:{{ 7 | plus: 1 }}@FD95 1.0");
                    LicenceUser user = LicenceUserList.Instance.Single(entry => entry.LogOutTime == DateTime.MinValue);
                    // Backdating the last protocol to 17 minutes ago, one past the 16-minute
                    // limit, lets the idle sweep close the session within the 15 second wait.
                    user.InternalClientDetails.LastProtocol = new ServerProtocolDetails(ProtocolParser.ParserState.ReceivedHello, DateTime.UtcNow.AddMinutes(-17), new byte[0]);
                    Assert.True(TestInstance.WaitUntil(() => user.LogOutTime != DateTime.MinValue, 15));

                    details = TestInstance.Get(licServerParams.WebUIPort, "/client/details/" + user.InternalClientDetails.Id);
                    Assert.Contains("<td>{{ 7 | plus: 1 }}@FD95 1.0</td>", details);
                    Assert.Contains("<td>Die Verbindung war zu lange inaktiv.</td>", details);
                }
            }
        }

        [Fact]
        public void LicenceStatesPageListsTheStateHistoryWithPaging()
        {
            LicServerParams licServerParams = TestInstance.Use("states");
            licServerParams.WebUiItemsPerPage = 1;
            licServerParams.Save();
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();

                string states = TestInstance.Get(licServerParams.WebUIPort, "/licence/states");
                Assert.Contains("<title>Lizenzzustände</title>", states);
                // The expected row holds a timestamp, the source, the state Error and a code cell
                // starting with an HTML-encoded JSON array.
                Assert.Matches("<tr><td>[^<]+</td><td>LannozoKey</td><td>Error</td><td><code>\\[&quot;", states);
                // A page 2 link with one item per page shows that the history holds at least two
                // states right after start.
                Assert.Contains("href=\"/licence/states/page/2\"", states);
                Assert.Contains("href=\"/licence/states/page/1\"", TestInstance.Get(licServerParams.WebUIPort, "/licence/states/page/2"));
            }
        }

        [Fact]
        public void SavedPreferencesSetLanguageItemsPerPageAndTimeDisplay()
        {
            LicServerParams licServerParams = TestInstance.Use("preferences");
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                using (var client = new LineClient(licServerParams.PortNr))
                {
                    client.ReadLine();
                    client.Ask("200:");
                }
                DateTime logInTime = LicenceUserList.Instance.Single().LogInTime;

                string preferences = TestInstance.Get(licServerParams.WebUIPort, "/preferences");
                // Defaults on a fresh instance are DE selected, 15 per page, and login times
                // printed unconverted as logged.
                Assert.Contains("<option value=\"DE\" selected>", preferences);
                Assert.Contains("value=\"15\"", preferences);
                Assert.Contains("<td>" + logInTime, TestInstance.Get(licServerParams.WebUIPort, "/"));

                Assert.Equal("{\"status\":\"Ok\"}", TestInstance.PostJson(licServerParams.WebUIPort, "/api/preferences",
                    "{\"webUiLanguageIsoCode\":\"EN\",\"webUiItemsPerPage\":7,\"webUiShowUtcTime\":false}"));
                // Reading the config back shows that the POST was saved, not only applied to the
                // running server.
                LicServerParams saved = LicServerParams.Load();
                Assert.Equal(("EN", 7, false), (saved.WebUiLanguageIsoCode, saved.WebUiItemsPerPage, saved.WebUiShowUtcTime));
                preferences = TestInstance.Get(licServerParams.WebUIPort, "/preferences");
                Assert.Contains("<title>Preferences</title>", preferences);
                Assert.Contains("<option value=\"EN\" selected>", preferences);
                Assert.Contains("value=\"7\"", preferences);
                // With webUiShowUtcTime false, the same login time is now printed converted to
                // local time.
                Assert.Contains("<td>" + logInTime.ToLocalTime(), TestInstance.Get(licServerParams.WebUIPort, "/"));

                // The RU post only checks that the page title switches to Russian; its answer is
                // ignored.
                TestInstance.PostJson(licServerParams.WebUIPort, "/api/preferences", "{\"webUiLanguageIsoCode\":\"RU\",\"webUiItemsPerPage\":7,\"webUiShowUtcTime\":true}");
                Assert.Contains("<title>Менеджер лицензий</title>", TestInstance.Get(licServerParams.WebUIPort, "/"));
            }
        }

        [Fact]
        public void LicenceStateApiAnswersJsonAndAnUpdateStaysPendingUntilTheMinuteCheck()
        {
            LicServerParams licServerParams = TestInstance.Use("api");
            using (var licenceManager = new LicenceManager())
            {
                // Set before start, this serial number is expected as licenceSerialNumber in the
                // state JSON.
                licenceManager.SerialNumber = "0815";
                licenceManager.StartServer();

                string state = TestInstance.Get(licServerParams.WebUIPort, "/api/licence/state");
                // The regex pins the whole JSON with its keys in alphabetical order, leaving only
                // the two timestamps open. The licence file is expected to be invalid and expired
                // while licenceStatus is still Ok.
                Assert.Matches("^\\{\"clientsLoggedIn\":0,\"licenceFileExpiryDateTimeUtc\":\"[^\"]+\",\"licenceFileIsExpired\":true,\"licenceFileIsValid\":false," +
                    "\"licenceFileSource\":\"LannozoKey\",\"licenceFileState\":\"Error\",\"licenceSerialNumber\":\"0815\",\"licenceStatus\":\"Ok\"," +
                    $"\"portNr\":{licServerParams.PortNr},\"serviceStartDateTimeUtc\":\"[^\"]+\"\\}}$", state);

                // The first update request is accepted, and a second made before the check runs
                // gets Pending. The state API and the index with its update button reflect the
                // pending state.
                Assert.Equal("{\"status\":\"Ok\"}", TestInstance.PostJson(licServerParams.WebUIPort, "/api/licence/update", "{}"));
                Assert.Equal("{\"status\":\"Pending\"}", TestInstance.PostJson(licServerParams.WebUIPort, "/api/licence/update", "{}"));
                Assert.Contains("\"licenceStatus\":\"Pending\"", TestInstance.Get(licServerParams.WebUIPort, "/api/licence/state"));
                Assert.Contains("onclick=\"updateLicence(this)\"", TestInstance.Get(licServerParams.WebUIPort, "/"));

                // Allows up to 20 seconds for the check to handle the update and set the status
                // back to Ok. The force-update file is expected to be gone by then.
                Assert.True(TestInstance.WaitUntil(() => TestInstance.Get(licServerParams.WebUIPort, "/api/licence/state").Contains("\"licenceStatus\":\"Ok\""), 20));
                Assert.False(licenceManager.IsForceLicenceUpdateFileExists());
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void DebugPageAndApiWorkOnlyWhenVerbose(bool verbose)
        {
            LicServerParams licServerParams = TestInstance.Use("debug", verbose);
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();

                // Both calls are made in either mode. Reading the flag back from LicFileManager
                // shows that without verbose the POST changed nothing.
                string page = TestInstance.Get(licServerParams.WebUIPort, "/debug");
                string answer = TestInstance.PostJson(licServerParams.WebUIPort, "/api/debug", "{\"licFileManagerThrowsCheckLicenceException\":true}");

                Assert.Equal(verbose, page.Contains("<title>Debug</title>"));
                Assert.Equal(verbose ? "{\"status\":\"Ok\"}" : "{\"status\":\"Error\"}", answer);
                Assert.Equal(verbose, licenceManager.LicFileManager.ThrowsCheckLicenceException);
            }
        }

        [Fact]
        public void StaticFolderServesTheScriptAndStylesheet()
        {
            LicServerParams licServerParams = TestInstance.Use("static");
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();

                // Only content fragments are checked, so any served version of the files with
                // these parts passes.
                Assert.Contains("function savePreferences(form)", TestInstance.Get(licServerParams.WebUIPort, "/static/site.js"));
                Assert.Contains("table {", TestInstance.Get(licServerParams.WebUIPort, "/static/site.css"));
            }
        }
    }
}
