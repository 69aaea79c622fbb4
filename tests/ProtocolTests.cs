/*
 * Tests the licence server's line protocol over loopback TCP: a client reads the welcome line,
 * then sends one command per line and reads one reply line for each. Most tests start a full
 * LicenceManager on the port from TestInstance.Use and talk to it through LineClient; two build a
 * ClientHandler or a LicenceServerHandler directly. They cover the handshake, connections that
 * close or reset at once, the cap of 1000 clients, logins in the user log, the idle timeout of 120
 * seconds, and seat limits from configured rules.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using NormeVex;
using NormeVex.LicenceFile;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The line protocol through LicenceManager, on real loopback sockets. The program gets no
    /// licence here, so the seat rules are configured after StartServer's own check has refused.
    /// </summary>
    public class ProtocolTests
    {
        [Fact]
        public void HandshakeAnswersEachStepOfTheProtocol()
        {
            LicServerParams licServerParams = TestInstance.Use("handshake");
            using (var licenceManager = new LicenceManager())
            {
                // Given with a space and leading zeros, the serial number comes back below as
                // plain 815.
                licenceManager.SerialNumber = "00 0815";
                licenceManager.StartServer();
                TestInstance.ConfigureSeats("handshake", "LC_FD95=-1\r\n");
                // The DATA reply carries these four bytes in Base64: 01 02 03 FA encode as
                // AQID+g==.
                File.WriteAllBytes(licenceManager.LicFileManager.LocalLicenceFileName, new byte[] { 1, 2, 3, 250 });

                using (var client = new LineClient(licServerParams.PortNr))
                {
                    Assert.StartsWith("100:WELCOME NormeVex V", client.ReadLine());
                    Assert.Equal("101:HELLO APP@FD95 PRO 1.0", client.Ask("200:APP@FD95 PRO 1.0"));
                    // DATA OK sent before the licence was requested is out of order and is
                    // answered with ERROR.
                    Assert.Equal("301:ERROR", client.Ask("203:DATA OK"));
                    Assert.Equal("102:SERNR=815", client.Ask("201:REQUEST LICENCE"));
                    Assert.Equal("103:DATA=AQID+g==", client.Ask("202:SERNR OK"));
                    Assert.Equal("104:OK", client.Ask("203:DATA OK"));
                    // An unknown command and an empty line are both answered with OK at this
                    // stage.
                    Assert.Equal("104:OK", client.Ask("205:INSERT COIN"));
                    Assert.Equal("104:OK", client.Ask(""));
                    // After the closing command the server ends the connection, so the read gives
                    // null.
                    Assert.Null(client.Ask("299:OK CLOSING CONNECTION"));
                }

                using (var stranger = new LineClient(licServerParams.PortNr))
                using (var unknown = new LineClient(licServerParams.PortNr))
                {
                    stranger.ReadLine();
                    unknown.ReadLine();
                    // A login with no application identifier after "200:" is answered with
                    // STRANGER; a login for an application without a rule is refused.
                    Assert.Equal("STRANGER", stranger.Ask("200:"));
                    Assert.Equal("303:NO LICENCE LEFT", unknown.Ask("200:APP@NORULE 1.0"));
                }
            }
        }

        [Fact]
        public void ClientsThatCloseAtOnceLeaveTheServerAccepting()
        {
            LicServerParams licServerParams = TestInstance.Use("fastclose");
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                // Thirty clients close normally and thirty reset, each straight after connecting
                // and before reading anything; the pause gives the server time to handle them.
                for (int i = 0; i < 30; i++)
                {
                    new TcpClient("127.0.0.1", licServerParams.PortNr).Close();
                    ResetAtOnce(licServerParams.PortNr);
                }
                Thread.Sleep(1000);

                using (var client = new LineClient(licServerParams.PortNr))
                {
                    Assert.StartsWith("100:WELCOME", client.ReadLine());
                }

                // Clients that closed or reset at once no longer count. At the cap of 1000 clients,
                // clients that reset before their rejection leave the next one rejected too.
                Assert.True(TestInstance.WaitUntil(() => licenceManager.ClientCount == 0));
                // Fills the server to its cap of 1000 clients and waits until it counts every one
                // of them.
                var seated = Enumerable.Range(0, 1000).Select(_ => new TcpClient("127.0.0.1", licServerParams.PortNr)).ToList();
                try
                {
                    Assert.True(TestInstance.WaitUntil(() => licenceManager.ClientCount == 1000, 30));
                    // Two hundred resets, four at a time, hit the full server; after them a normal
                    // client must still get the full rejection line.
                    Parallel.For(0, 200, new ParallelOptions { MaxDegreeOfParallelism = 4 }, _ => ResetAtOnce(licServerParams.PortNr));
                    using (var rejected = new LineClient(licServerParams.PortNr))
                    {
                        Assert.StartsWith("303:NO LICENCE LEFT NormeVex", rejected.ReadLine());
                    }
                }
                finally
                {
                    // Closing the seated clients in finally frees them even when an assert fails,
                    // before the manager is disposed.
                    seated.ForEach(client => client.Close());
                }
            }
        }

        [Fact]
        public void LoginsStraightAfterTheWelcomeAreAllInTheUserLog()
        {
            LicServerParams licServerParams = TestInstance.Use("fastlogin");
            // Debug logging to the console, as Program sets it up with --verbose, slows the server
            // as in a real run.
            BasicConfigurator.Configure();
            try
            {
                using (var licenceManager = new LicenceManager())
                {
                    licenceManager.StartServer();
                    for (int i = 0; i < 50; i++)
                    {
                        using (var client = new LineClient(licServerParams.PortNr))
                        {
                            client.ReadLine();
                            Assert.Equal("STRANGER", client.Ask("200:"));
                        }
                    }
                }
            }
            finally
            {
                // Removes the console logging again so that later tests run without debug output.
                LogManager.ResetConfiguration();
            }

            // A fresh list loaded from the singleton's file shows that all 50 STRANGER logins
            // reached the file.
            Assert.Equal(50, new LicenceUserList { FileName = LicenceUserList.Instance.FileName }.Load().Count);
        }

        [Fact]
        public async Task ParallelClientsThatLogInAndCloseAreAllRemoved()
        {
            LicServerParams licServerParams = TestInstance.Use("parallel");
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                // Each client runs on its own thread (LongRunning), so that the blocking clients
                // leave the thread pool to the server's reads.
                await Task.WhenAll(Enumerable.Range(0, 16).Select(_ => Task.Factory.StartNew(() =>
                {
                    // Sixteen tasks of 50 connections each make 800 logins in all.
                    for (int i = 0; i < 50; i++)
                    {
                        using (var client = new LineClient(licServerParams.PortNr))
                        {
                            client.ReadLine();
                            Assert.Equal("STRANGER", client.Ask("200:"));
                        }
                    }
                }, TaskCreationOptions.LongRunning)));

                // Polls up to 50 times at 100 ms, five seconds in all, for the server to drop
                // every closed client.
                for (int i = 0; i < 50 && licenceManager.ClientCount > 0; i++)
                {
                    await Task.Delay(100);
                }
                Assert.Equal(0, licenceManager.ClientCount);
            }
        }

        [Fact]
        public void HandlerWithoutAParserReportsThePeerClosing()
        {
            // Port 0 lets the system pick a free loopback port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (var closed = new ManualResetEventSlim())
                using (var client = new TcpClient("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port))
                {
                    // The subclass adds nothing, so no parser is attached; closing the client must
                    // still raise OnSocketClosed within five seconds.
                    var handler = new HandlerWithoutParser();
                    handler.OnSocketClosed += (clientHandler, socket, endPoint) => closed.Set();
                    handler.Start(listener.AcceptSocket());

                    client.Close();
                    Assert.True(closed.Wait(5000));
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void SilentClientIsTimedOutAfter120Seconds()
        {
            TestInstance.Use("timeout");
            // The handler is built directly on a free port, without LicenceManager, with default
            // settings and a fixed welcome line.
            int port = TestInstance.FreePort();
            using (var licFileManager = new LicFileManager(new WulimaSettings()))
            {
                var server = new LicenceServerHandler(port, licFileManager) { WelcomeMessage = "100:WELCOME" };
                server.StartServer();
                try
                {
                    // The client's read limit of 130000 lies above the server's 120 seconds, so
                    // the server, not the client, gives up first.
                    using (var client = new LineClient(port, 130000))
                    {
                        Assert.Equal("100:WELCOME", client.ReadLine());
                        DateTime start = DateTime.UtcNow;
                        Assert.StartsWith("302:TIMEOUT ", client.ReadLine());
                        // The TIMEOUT line must come 115 to 125 seconds after the welcome; the
                        // server then closes the connection, so the next read gives null.
                        Assert.InRange((DateTime.UtcNow - start).TotalSeconds, 115, 125);
                        Assert.Null(client.ReadLine());
                    }
                }
                finally
                {
                    server.StopServer();
                }
            }
        }

        [Fact]
        public void RepairedRulesGrantSeatsUntilTheLimitAndAClosedConnectionFreesItsSeat()
        {
            LicServerParams licServerParams = TestInstance.Use("seats");
            using (var licenceManager = new LicenceManager())
            {
                licenceManager.StartServer();
                var ini = TestInstance.ConfigureSeats("seats", "LC=3\r\nLC_FRIGODATA95=1\r\nLC_ZERO=0\r\n");
                new LannozoKeyManager(licenceManager.LicFileManager.LocalLicenceFileName).Repair(ini);
                ClientBouncer.Instance.Configure(ini);

                // After Repair and Configure there is one rule per line, told apart by their
                // counts: LC becomes FDXP with 3 seats, LC_FRIGODATA95 becomes FD95 with 1, and
                // ZERO keeps 0, listed first.
                Assert.Equal(new[] { "ZERO:0", "FDXP:3", "FD95:1" },
                    ClientBouncer.Instance.Rules.Select(rule => rule.SoftwareIdentifier + ":" + rule.MaxInstances));

                using (var second = new LineClient(licServerParams.PortNr))
                {
                    using (var first = new LineClient(licServerParams.PortNr))
                    {
                        first.ReadLine();
                        second.ReadLine();
                        // FD95 allows one seat: the first login takes it and the second is refused
                        // while the first is still connected.
                        Assert.StartsWith("101:HELLO", first.Ask("200:A@FD95 1.0"));
                        Assert.Equal("303:NO LICENCE LEFT", second.Ask("200:B@FD95 1.0"));
                    }
                    using (var zero = new LineClient(licServerParams.PortNr))
                    {
                        zero.ReadLine();
                        // A rule with 0 seats refuses every login.
                        Assert.Equal("303:NO LICENCE LEFT", zero.Ask("200:Z@ZERO 1.0"));
                    }

                    // Waits until every user in the log has a logout time, so that the first
                    // client's closed connection has freed its seat before the third logs in.
                    Assert.True(TestInstance.WaitUntil(() => LicenceUserList.Instance.All(user => user.LogOutTime != DateTime.MinValue)));
                    using (var third = new LineClient(licServerParams.PortNr))
                    {
                        third.ReadLine();
                        Assert.StartsWith("101:HELLO", third.Ask("200:C@FD95 1.0"));
                    }
                }
            }
        }

        private sealed class HandlerWithoutParser : TorsaNix.ClientHandler
        {
        }

        /// <summary>
        /// A client that resets its connection as soon as it is made.
        /// </summary>
        private static void ResetAtOnce(int port)
        {
            // Linger switched on with a timeout of 0 makes disposing the socket send a TCP reset
            // instead of a normal close.
            using (var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp) { LingerState = new LingerOption(true, 0) })
            {
                socket.Connect(IPAddress.Loopback, port);
            }
        }
    }
}
