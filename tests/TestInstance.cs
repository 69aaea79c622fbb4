/*
 * Each test calls Use first, because it sets the launch args that select the instance's files. It
 * then clears that instance's leftovers and the shared user log singleton, and saves a config with
 * two fresh ports that the manager started afterwards listens on. ConfigureSeats feeds a
 * hand-written licence section to the client seat rules. Get and PostJson reach the web port over
 * HTTP, LineClient reaches the tcp port, and WaitUntil polls for effects that the server applies
 * on its own threads.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NormeVex;
using WuLiTools;
using WuLiTools.Application;
using Xunit;

// The program's classes are process-wide singletons, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
    /// <summary>
    /// Gives a test its own instance name, so its settings, user log and licence files stay apart,
    /// and free ports in that instance's LicSrv config.
    /// </summary>
    internal static class TestInstance
    {
        public static LicServerParams Use(string instanceName, bool verbose = false)
        {
            // This must come first, since the folder lookup, the UserLog file name and
            // LicServerParams.Save below all run after the instance name is set.
            ApplicationContext.ApplicationLaunchArgs = new ApplicationLaunchArgs { InstanceName = instanceName, Verbose = verbose };

            string folder = LannozoFolders.Instance.AllUsersLannozoAppApplicationData;
            // Any file whose name contains the instance name is removed. Clearing the attributes
            // first lets File.Delete remove read-only files too.
            foreach (string file in Directory.GetFiles(folder, "*" + instanceName + "*"))
            {
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            // File.Delete does not throw when the file itself is absent, so a fresh folder needs
            // no check here.
            File.Delete(LicenceManager.GetForceLicenceUpdateFilePath());

            // The list is a singleton that outlives each test in the process, so it is pointed at
            // this instance's UserLog file and emptied.
            LicenceUserList.Instance.FileName = Path.Combine(folder, ApplicationContext.ApplicationFileNameBuilder.GetFileName("UserLog", "xml"));
            LicenceUserList.Instance.Clear();

            var licServerParams = new LicServerParams { PortNr = FreePort(), WebUIPort = FreePort() };
            licServerParams.Save();
            return licServerParams;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused port. The listener is stopped at once, so the port
            // is only reported, not held.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Writes a licence file's main section as LicFileManager holds it after decrypting, and
        /// configures the seat rules from it.
        /// </summary>
        public static IniFile ConfigureSeats(string instanceName, string wulimaSection)
        {
            // The file is overwritten on each call. Callers end each line of wulimaSection with
            // CRLF, as in "LC_FD95=5\r\n".
            string path = Path.Combine(Path.GetTempPath(), "lc_" + instanceName + ".ini");
            File.WriteAllText(path, "[Wulima]\r\n" + wulimaSection);
            var ini = new IniFile(path);
            ClientBouncer.Instance.Configure(ini);
            return ini;
        }

        public static bool WaitUntil(Func<bool> condition, int seconds = 10)
        {
            // Polls every 100 ms. The check after the loop gives the condition one last try when
            // the deadline passed during a sleep.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            {
                if (condition())
                {
                    return true;
                }
            }
            return condition();
        }

        public static string Get(int port, string path)
        {
            // DownloadString throws WebException on an error status, so the tests only ever assert
            // on bodies of successful replies.
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                return client.DownloadString($"http://127.0.0.1:{port}{path}");
            }
        }

        public static string PostJson(int port, string path, string json)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                return client.UploadString($"http://127.0.0.1:{port}{path}", json);
            }
        }
    }

    /// <summary>
    /// A client of the line protocol on a real loopback socket.
    /// </summary>
    internal sealed class LineClient : IDisposable
    {
        private readonly TcpClient m_client;
        private readonly StreamReader m_reader;

        public LineClient(int port, int receiveTimeoutMilliseconds = 5000)
        {
            // With the receive timeout, a ReadLine that gets no reply fails after 5000 ms by
            // default instead of blocking the test.
            m_client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = receiveTimeoutMilliseconds };
            m_reader = new StreamReader(m_client.GetStream(), Encoding.ASCII);
        }

        public IPEndPoint LocalEndPoint => (IPEndPoint)m_client.Client.LocalEndPoint;

        public string ReadLine() => m_reader.ReadLine();

        /// <summary>
        /// Sends one CRLF-terminated line and returns the next line read. Each request must get
        /// exactly one reply line, or later reads fall out of step.
        /// </summary>
        public string Ask(string line)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
            m_client.GetStream().Write(bytes, 0, bytes.Length);
            return ReadLine();
        }

        /// <summary>
        /// The tests rely on this close to make the server record a logout.
        /// </summary>
        public void Dispose() => m_client.Close();
    }
}
