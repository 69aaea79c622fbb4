/*
 * Checks the user log kept by LicenceUserList. Sessions from real line clients are recorded with
 * their name, address, local port and login time. They get a logout time when the socket closes or
 * the server stops, and a second list reading the same file gets them back. Truncate is tested on
 * a standalone list of hand-made entries. An unreadable log file is expected to load as an empty
 * list and to be moved aside to a .bak file.
 */
using System;
using System.IO;
using System.Linq;
using NormeVex;
using Xunit;

namespace Security.Tests
{
    public class UserLogTests
    {
        [Fact]
        public void LoginsAndLogoutsAreRecordedSavedAndLoadedBack()
        {
            LicServerParams licServerParams = TestInstance.Use("userlog");
            using (var licenceManager = new LicenceManager())
            {
                // The default cap of 500 is checked on the freshly reset singleton, before any
                // session exists.
                Assert.Equal(500, LicenceUserList.Instance.MaxEntrys);
                licenceManager.StartServer();
                // Seats are configured after the start, with 5 for FD95, ahead of the FD95 logins
                // below.
                TestInstance.ConfigureSeats("userlog", "LC_FD95=5\r\n");

                // One second of slack keeps a login stamped in the same clock tick from falling
                // outside InRange.
                DateTime before = DateTime.UtcNow.AddSeconds(-1);
                using (var closing = new LineClient(licServerParams.PortNr))
                {
                    closing.ReadLine();
                    // The answer is ignored; waiting for it is what ensures the server has
                    // recorded the login before the list is read.
                    closing.Ask("200:CLOSING@FD95 1.0");
                    LicenceUser user = LicenceUserList.Instance.Single();
                    // LogOutTime stays DateTime.MinValue while a session is open, and these tests
                    // use that value as the open marker throughout.
                    Assert.Equal(("CLOSING@FD95 1.0", "127.0.0.1", closing.LocalEndPoint.Port, DateTime.MinValue),
                        (user.Name, user.IP, user.PortNr, user.LogOutTime));
                    Assert.InRange(user.LogInTime, before, DateTime.UtcNow);
                }
                // The logout is stamped after the socket closes, not during Dispose, so it is
                // polled for.
                Assert.True(TestInstance.WaitUntil(() => LicenceUserList.Instance.Single().LogOutTime != DateTime.MinValue));

                using (var open = new LineClient(licServerParams.PortNr))
                {
                    open.ReadLine();
                    open.Ask("200:OPEN@FD95 1.0");
                    // The server is stopped while this client is still connected, to check that
                    // stopping stamps a logout on the open session too.
                    licenceManager.StopServer();
                }
                Assert.All(LicenceUserList.Instance, user => Assert.NotEqual(DateTime.MinValue, user.LogOutTime));
            }

            // A separate list loaded from the same file shows what was saved. The names come back
            // in login order, with the same logout times as the live list.
            var loaded = new LicenceUserList { FileName = LicenceUserList.Instance.FileName }.Load();
            Assert.Equal(new[] { "CLOSING@FD95 1.0", "OPEN@FD95 1.0" }, loaded.Select(user => user.Name));
            Assert.Equal(LicenceUserList.Instance.Select(user => user.LogOutTime), loaded.Select(user => user.LogOutTime));
        }

        [Fact]
        public void TruncateDropsTheOldestClosedEntriesAndKeepsOpenSessions()
        {
            TestInstance.Use("truncate");
            DateTime now = DateTime.UtcNow;
            // A cap of 4 against five entries forces exactly one entry out.
            var list = new LicenceUserList { FileName = LicenceUserList.Instance.FileName, MaxEntrys = 4 };
            list.Add(new LicenceUser { Name = "closed old", LogInTime = now.AddHours(-5), LogOutTime = now.AddHours(-4) });
            list.Add(new LicenceUser { Name = "open 1", LogInTime = now.AddHours(-3) });
            list.Add(new LicenceUser { Name = "closed new", LogInTime = now.AddHours(-2), LogOutTime = now.AddHours(-1) });
            list.Add(new LicenceUser { Name = "open 2", LogInTime = now.AddHours(-1) });
            list.Add(new LicenceUser { Name = "open 3", LogInTime = now });

            list.Truncate();
            // The result is ordered newest login first. The oldest closed entry is dropped, while
            // the older open session stays.
            Assert.Equal(new[] { "open 3", "open 2", "open 1", "closed new" }, list.Select(user => user.Name));

            list.MaxEntrys = 2;
            list.Truncate();
            // With a cap of 2 below three open sessions, every closed entry goes and all open ones
            // remain, so open sessions can exceed the cap. The file existing afterwards shows that
            // Truncate also writes to FileName.
            Assert.Equal(new[] { "open 3", "open 2", "open 1" }, list.Select(user => user.Name));
            Assert.True(File.Exists(list.FileName));
        }

        [Fact]
        public void UnreadableUserLogIsMovedAsideToABakFile()
        {
            TestInstance.Use("broken");
            string fileName = LicenceUserList.Instance.FileName;
            File.WriteAllText(fileName, "not xml");

            var list = new LicenceUserList { FileName = fileName }.Load();

            Assert.Empty(list);
            Assert.False(File.Exists(fileName));
            // The backup is found by its name ending, so a single match proves exactly one file
            // was moved aside.
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(fileName), "*_UserLog_broken_xml.bak"));
        }
    }
}
