/*
 * Runs a licence-gated TCP server and an optional web UI, and keeps a shared record of the licence
 * state. StartServer reloads the saved parameters, checks the licence, records the result and
 * starts the TCP server and then the web server. Last, it arms a one-second timer. Every 60 ticks
 * the timer runs the cyclic licence check, starts the TCP server again when the state is Ok or
 * Outdated, and stops it otherwise. A job file next to the assembly makes the next tick check at
 * once. Configuration setters write the saved parameters and throw while the server runs. Client
 * login and socket-close events update a persisted user list and are passed on through this
 * class's own events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using TorsaNix;
using NormeVex.LicenceFile;
using NormeVex.WebServer;
using WuLiTools;
using WuLiTools.Application;

namespace NormeVex
{
    /// <summary>
    /// Owns the TCP server handler, the web server, the timer and the user list. Disposal first
    /// calls StopServer and then releases the timer, the licence file manager and the web server.
    /// </summary>
    public class LicenceManager : IDisposable
    {
        /// <summary>
        /// Written into the saved parameters by InitializeDefaultParams, but only when the stored
        /// port is 0.
        /// </summary>
        internal const int DEFAULT_PORT_NR = 4103;
        internal const int LIZENZ_MHD_MINUTEN = 7200;
        internal const int MAX_USER_LOG_ENTRYS = 500;
  
        private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Serializes creating, testing and deleting the force-update job file across
        /// ForceLicenceUpdate, IsForceLicenceUpdateFileExists and the timer tick. The tick holds
        /// this lock while it calls IsForceLicenceUpdateFileExists, which locks it again; this
        /// works because Monitor locks are reentrant.
        /// </summary>
        private readonly object m_forceUpdateFileLock = new object();
        private readonly LicFileManager m_licfile;
        private readonly CyclicLicenceCheck m_licCheck = new CyclicLicenceCheck();
        /// <summary>
        /// Created disarmed in the constructor and armed only by EnableTimer(true) at the end of a
        /// successful StartServer.
        /// </summary>
        private readonly Timer m_timer;
        private readonly LicenceUserList m_userlist;
        private readonly LicManagerWebServer m_webServer;
        private readonly object m_licFileStateContainerLock = new object();
        /// <summary>
        /// Held by StopServer and by the timer tick around every start or stop of the TCP server,
        /// so the two cannot interleave.
        /// </summary>
        private readonly object m_serverLock = new object();
        /// <summary>
        /// Counts completed licence-check rounds. Every 60th round truncates the user list, which
        /// is about once an hour when ticks arrive once a second.
        /// </summary>
        private int m_cnMinutes;
        /// <summary>
        /// Counts timer ticks. The licence check runs when the count reaches 60; a forced update
        /// presets it to 60.
        /// </summary>
        private int m_cnSeconds;
        private bool m_disposed = false;
        private LicFileStateContainer m_licFileStateContainer;
        /// <summary>
        /// Null means the TCP server is not running. IsRunning, ClientCount and the guards in the
        /// setters are all derived from this field.
        /// </summary>
        private LicenceServerHandler m_server = null;
        public delegate void ClientLoginEventHandler(object sender, OnClientLoginEventArgs args);

        public delegate void ConnectionClosed(IPEndPoint remoteEndPoint);

        public delegate void NewClient(IPEndPoint remoteEndPoint);

        /// <summary>
        /// Order matters: the defaults may first write the port to the saved parameters, and the
        /// licence file manager is then built from those settings. The state starts as Unknown,
        /// with no exception, for the configured source. Nothing is started or armed here.
        /// </summary>
        public LicenceManager()
        {
            LicServerParams licserverparams = InitializeDefaultParams();

            m_licfile = new LicFileManager(licserverparams.WulimaSettings);

            m_timer = new Timer(EachSecondTimer, null, Timeout.Infinite, Timeout.Infinite);

            m_userlist = LicenceUserList.Instance.Load();
            // The cap on user log entries comes from configuration.
            m_userlist.MaxEntrys = WulimaConfig.Instance.MaxUserLogEntrys;

            m_licFileStateContainer = new LicFileStateContainerBuilder()
                .Use(licserverparams.LicenceSource)
                .Use(LicFileState.Unknown, null)
                .Build(false);

            // The web server receives a factory that returns this manager. It is only constructed
            // here; StartServer starts it when a web UI port is configured.
            m_webServer = new LicManagerWebServer(() =>
            {
                return this;
            });
        }

        public event ClientLoginEventHandler OnClientLogin;
        public event ConnectionClosed OnConnectionClosed;
        public event NewClient OnNewClient;

        public static string ApplicationDataPath => LannozoFolders.Instance.AllUsersLannozoAppApplicationData;

        public int ClientCount
        {
            get
            {
                // Returns 0 while no TCP server exists.
                return m_server?.ClientCount ?? 0;
            }
        }

        /// <summary>
        /// Each update builds a new container from the previous one plus the new values and swaps
        /// the reference under the lock. Readers therefore get one whole container, never a
        /// half-updated one.
        /// </summary>
        public LicFileStateContainer CurrentLicFileState
        {
            get
            {
                lock (m_licFileStateContainerLock)
                {
                    return m_licFileStateContainer;
                }
            }
            private set
            {
                lock (m_licFileStateContainerLock)
                {
                    // A null container is rejected, so readers never see null after construction.
                    m_licFileStateContainer = value ?? throw new ArgumentNullException(nameof(value));
                }
            }
        }

        /// <summary>
        /// True while the timer tick runs the cyclic check. While it is set, the tick leaves the
        /// force-update file alone, so a file created meanwhile is picked up on a later tick.
        /// </summary>
        public bool IsLicenceCheckInProgress { get; private set; }

        public bool IsRunning
        {
            get
            {
                if (m_server != null)
                {
                    return true;
                }

                return false;
            }
        }

        public string LicenceKey
        {
            get
            {
                return m_licfile.WulimaSettings.LicenceKey;
            }
            set
            {
                // Writes both the saved parameters and the licence file manager's in-memory
                // settings. StartServer later replaces those in-memory settings with the saved
                // WulimaSettings.
                if (!IsRunning)
                {
                    LicServerParams licserverparams = LicServerParams.Load();
                    licserverparams.LicenceKey = value;
                    licserverparams.Save();

                    m_licfile.WulimaSettings.LicenceKey = value;
                }
                else
                {
                    throw new ApplicationException("Server is running");
                }
            }
        }

        public LicenceServerHandler LicenceServerHandler
        {
            get
            {
                return m_server;
            }
        }

        public LicFileSource LicenceSource
        {
            get
            {
                return m_licfile.WulimaSettings.LicenceSource;
            }
            set
            {
                // Besides saving, this rebuilds the licence state container with the new source
                // while keeping its other values.
                if (!IsRunning)
                {
                    LicServerParams licserverparams = LicServerParams.Load();
                    licserverparams.LicenceSource = value;
                    licserverparams.Save();
                    m_licfile.WulimaSettings.LicenceSource = value;

                    CurrentLicFileState = new LicFileStateContainerBuilder()
                        .Use(CurrentLicFileState)
                        .Use(value)
                        .Build(false);
                }
                else
                {
                    throw new ApplicationException("Server is running");
                }
            }
        }

        public LicFileManager LicFileManager
        {
            get
            {
                return m_licfile;
            }
        }

        public int PortNr
        {
            get
            {
                // Loads the saved parameters on every read, so it reports the stored value. A
                // change takes effect at the next StartServerOnly, which reloads the parameters.
                LicServerParams licserverparams = LicServerParams.Load();
                return licserverparams.PortNr;
            }
            set
            {
                if (!IsRunning)
                {
                    // Accepts 1 to 32767 (short.MaxValue). For example, 0 or 40000 throws
                    // ArgumentOutOfRangeException, while 4103 is saved.
                    if (value <= 0 || short.MaxValue < value)
                    {
                        throw new ArgumentOutOfRangeException("Die Portnummer muss zwischen 1 und " + short.MaxValue + " liegen.");
                    }

                    LicServerParams licserverparams = LicServerParams.Load();
                    licserverparams.PortNr = value;
                    licserverparams.Save();
                }
                else
                {
                    throw new ApplicationException("Server is running");
                }
            }
        }

        public string SerialNumber
        {
            get
            {
                return m_licfile.SerialNumber;
            }
            set
            {
                if (!IsRunning)
                {
                    LicServerParams licserverparams = LicServerParams.Load();
                    licserverparams.SerialNumber = value;
                    licserverparams.Save();

                    m_licfile.WulimaSettings.SerialNumber = value;
                }
                else
                {
                    throw new ApplicationException("Server is running");
                }
            }
        }

        public WulimaSettings WulimaSettings
        {
            get
            {
                // Reads the saved parameters, not the licence file manager's in-memory copy, so
                // unsaved in-memory changes are not reflected here.
                LicServerParams licserverparams = LicServerParams.Load();
                return licserverparams.WulimaSettings;
            }
            set
            {
                if (!IsRunning)
                {
                    LicServerParams licserverparams = LicServerParams.Load();
                    licserverparams.WulimaSettings = value;
                    licserverparams.Save();

                    m_licfile.WulimaSettings = value;
                }
                else
                {
                    throw new ApplicationException("Server is running");
                }
            }
        }

        public static string GetForceLicenceUpdateFilePath()
        {
            // The job file lives in the directory of the executing assembly. Its name comes from
            // the application's file-name builder, using "ForceLicenceUpdate" and "job".
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), ApplicationContext.ApplicationFileNameBuilder.GetFileName("ForceLicenceUpdate", "job"));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only creates an empty job file; the timer tick later deletes it and runs the check. An
        /// existing file is left as it is. I/O errors are logged and not rethrown.
        /// </summary>
        public void ForceLicenceUpdate()
        {
            try
            {
                lock (m_forceUpdateFileLock)
                {
                    FileInfo forceLicenceUpdateFileInfo = new FileInfo(GetForceLicenceUpdateFilePath());
                    if (!forceLicenceUpdateFileInfo.Exists)
                    {
                        using (var stream = forceLicenceUpdateFileInfo.Create())
                        {
                            stream.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex);
            }
        }

        public LicFileExpiryInformation GetLicenceFileExpiryInformation()
        {
            return m_licfile.GetLicenceFileExpiryInformation();
        }

        /// <summary>
        /// Runs a licence check on demand and records its state together with any exception the
        /// check reported through the callback (null if none). It returns the state and passes back
        /// the serial number through the out parameter.
        /// </summary>
        public LicFileState GetLicenceInformation(out string sSerNr)
        {
            Exception checkKeyException = null;

            LicFileState licFileState = m_licfile.CheckLicence((exception) => 
            {
                checkKeyException = exception;
            });

            CurrentLicFileState = new LicFileStateContainerBuilder()
                .Use(CurrentLicFileState)
                .Use(licFileState, checkKeyException)
                .Build(false);

            sSerNr = m_licfile.SerialNumber;
            return licFileState;
        }        

        public bool IsForceLicenceUpdateFileExists()
        {
            lock (m_forceUpdateFileLock)
            {
                FileInfo forceLicenceUpdateFileInfo = new FileInfo(GetForceLicenceUpdateFilePath());
                return forceLicenceUpdateFileInfo.Exists;
            }
        }

        /// <summary>
        /// Allowed only while the server is stopped. A failure to remove the licence is logged and
        /// rethrown. A failure to save the resulting settings afterwards is only logged, and the
        /// call still returns normally.
        /// </summary>
        public void RemoveLicence()
        {
            if (IsRunning)
            {
                throw new Exception("Lizenz kann nur entfernt werden, wenn der Dienst/der Server nicht läuft.");
            }

            try
            {
                m_licfile.RemoveLicence();
            }
            catch (Exception ex)
            {
                m_log.Error(ex);
                throw;
            }

            try
            {
                LicServerParams licserverparams = LicServerParams.Load();
                licserverparams.WulimaSettings = m_licfile.WulimaSettings;
                licserverparams.Save();
            }
            catch (Exception ex)
            {
                m_log.Error(ex);
            }
        }

        public void StartServer()
        {
            m_log.Info("Try to start server");

            if (m_server == null)
            {
                // The startup timestamp is set before anything else, even if the start then fails.
                ApplicationContext.ServiceStartupTimestampUtc = DateTime.UtcNow;

                try
                {
                    // A failure to truncate the user list does not stop startup.
                    m_userlist.Truncate();
                }
                catch (Exception ex)
                {
                    m_log.Error(ex);
                }

                try
                {
                    LicServerParams licserverparams = LicServerParams.Load();

                    // The saved settings replace whatever the in-memory settings held before the
                    // licence is checked.
                    m_licfile.WulimaSettings = licserverparams.WulimaSettings;

                    try
                    {
                        Exception checkKeyException = null;

                        LicFileState licFileState = m_licfile.CheckLicence((exception) =>
                        {
                            checkKeyException = exception;
                        });

                        CurrentLicFileState = new LicFileStateContainerBuilder()
                            .Use(CurrentLicFileState)
                            .Use(licFileState, checkKeyException)
                            .Build(false);

                        // Any licence including 'LicFileState.Outdated' is sufficiant to start the service.
                        StartServerOnly();
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("The tcp server could not be started.", ex);
                    }

                    try
                    {
                        // A web UI port of 0 or less skips the web server entirely.
                        if (licserverparams.WebUIPort > 0)
                        {
                            m_webServer.PortNr = licserverparams.WebUIPort;
                            m_webServer.ShowUtcTime = licserverparams.WebUiShowUtcTime;

                            m_webServer.Start();

                            m_log.Debug($"The web server started successfully.");
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("The web server could not be started.", ex);
                    }

                    // The cyclic check is enabled and the timer armed only after both servers are
                    // up, so the first tick fires 5 seconds later.
                    m_licCheck.Enabled = true;
                    EnableTimer(true);
                }
                catch (Exception ex)
                {
                    // If the web server fails after the TCP server started, the TCP server is
                    // stopped again so IsRunning returns false. The cause then ends up nested two
                    // levels deep, inside the step-specific message inside this one.
                    if (m_server != null)
                    {
                        StopServerOnly();
                    }

                    throw new Exception("The server could not be started.", ex);
                }
            }
            else
            {
                // A second StartServer call without a StopServer in between throws.
                throw new Exception("The server is already running.");
            }
        }

        public void StopServer()
        {
            // The web server, the timer and the licence check are stopped even after a lost licence
            // has already stopped the TCP server. The lock waits for a timer tick that is starting
            // the TCP server again, and the check is disabled before the TCP server is stopped, so
            // the recovery path in EachSecondTimer cannot start it again afterwards.
            lock (m_serverLock)
            {
                m_webServer.Stop();

                EnableTimer(false);

                m_licCheck.Enabled = false;

                if (m_server != null)
                {
                    StopServerOnly();
                }
            }
        }

        /// <summary>
        /// Only a call through Dispose() stops the servers and releases the owned objects. The flag
        /// makes repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!m_disposed)
            {
                if (disposing)
                {
                    StopServer();
                    m_timer?.Dispose();
                    m_licfile?.Dispose();
                    m_webServer?.Dispose();
                }

                m_disposed = true;
            }
        }

        /// <summary>
        /// Port comes from the saved parameters. The licence state comes from
        /// LicFileStateContainerList.Instance, not from CurrentLicFileState.
        /// </summary>
        internal LicManagerCurrentState GetCurrentState()
        {
            return new LicManagerCurrentState(
                ClientCount,
                m_licfile.SerialNumber,
                GetAssemblyNameAndVersion(),
                PortNr,
                m_licfile.GetLicenceFileExpiryInformation(),
                LicFileStateContainerList.Instance.GetCurrent());
        }

        private static string GetAssemblyNameAndVersion()
        {
            Assembly thisExe = Assembly.GetExecutingAssembly();
            return ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(thisExe, typeof(AssemblyTitleAttribute))).Title + " V" + thisExe.GetName().Version;
        }

        private static LicServerParams InitializeDefaultParams()
        {
            LicServerParams licserverparams = LicServerParams.Load();
            bool defaultParamsUsed = false;

            // Only a port of 0 is replaced, with 4103. The parameters are saved only when
            // something was replaced, so a configured port leaves the file untouched.
            if (licserverparams.PortNr == 0)
            {
                licserverparams.PortNr = DEFAULT_PORT_NR;
                defaultParamsUsed = true;
            }

            if (defaultParamsUsed)
            {
                licserverparams.Save();
            }

            return licserverparams;
        }

        private void Call_ClientLogin(OnClientLoginEventArgs args)
        {
            OnClientLogin?.Invoke(this, args);
        }

        private void Call_OnConnectionClosed(IPEndPoint remoteEndPoint)
        {
            OnConnectionClosed?.Invoke(remoteEndPoint);
        }

        private void Call_OnNewClient(IPEndPoint remoteEndPoint)
        {
            OnNewClient?.Invoke(remoteEndPoint);
        }

        private void ClientHandler_OnClientLogin(object sender, OnClientLoginEventArgs args)
        {
            ServerClientHandler clientHandler = (ServerClientHandler) sender;

            IPEndPoint remoteEndPoint = clientHandler.ClientEndPoint;
            string sName = args.ClientDetails.ClientSoftwareLabel;

            m_userlist.LogIn(args.ClientDetails, args.Rule);
            m_userlist.Save();

            m_log.Debug("Client login, IP: " + remoteEndPoint.ToString() + " Name: " + sName);

            // be sure to send the client endpoint with the login event
            System.Text.StringBuilder sb = new System.Text.StringBuilder(sName);
            if (remoteEndPoint != null)
            {
                sb.Append(string.Format("@{0}", remoteEndPoint));
                args.ClientDetails.ClientSoftwareLabel = sb.ToString();
            }

            Call_ClientLogin(new OnClientLoginEventArgs(clientHandler.ClientDetails, args.Key, args.Rule));
        }

        /// <summary>
        /// Logs the endpoint out of the user list. A null result only skips the debug line;
        /// subscribers are still notified. All exceptions are logged here and none reach the client
        /// handler.
        /// </summary>
        private void ClientHandler_OnSocketClosed(ClientHandler clientHandler, Socket socket, IPEndPoint ep)
        {
            try
            {
                LicenceUser licenceUser = m_userlist.LogOut(ep);

                try
                {
                    m_userlist.Save();
                }
                catch (Exception ex)
                {
                    // A failure to save is logged separately so that OnConnectionClosed is still
                    // raised.
                    m_log.Error("Userlist could not be saved.", ex);
                }

                if (licenceUser != null)
                {
                    m_log.Debug("Client logout, IP: " + ep.ToString() + " Name: " + licenceUser.Name);
                }

                Call_OnConnectionClosed(ep);
            }
            catch (Exception ex2)
            {
                m_log.Error("LicenceManager::ch_OnSocketClosed->Exc. ", ex2);
            }
        }

        /// <summary>
        /// Runs on a thread-pool timer. It checks for the job file, runs the licence check every
        /// 60th tick, and catches everything so a failure never escapes the callback.
        /// </summary>
        private void EachSecondTimer(object state)
        {
            try
            {
                bool boExistsUpdateFile = false;
                try
                {
                    lock (m_forceUpdateFileLock)
                    {
                        if (!IsLicenceCheckInProgress)
                        {
                            // The lock is already held here; the nested lock inside this call is a
                            // reentrant acquire.
                            boExistsUpdateFile = IsForceLicenceUpdateFileExists();
                            if (boExistsUpdateFile)
                            {
                                //delete ForceLicenceUpdate-File
                                FileInfo forceLicenceUpdateFileInfo = new FileInfo(GetForceLicenceUpdateFilePath());
                                // The file is deleted as soon as it is seen, so one job file
                                // triggers one forced check.
                                forceLicenceUpdateFileInfo.Delete();
                            }
                            if (boExistsUpdateFile)
                            {
                                // When an update is forced, the tool will immediately check, if the licence has been extended or not.
                                m_cnSeconds = 60;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    m_log.Warn(ex);
                    // If the file could not be read or deleted, the tick goes on as an ordinary
                    // tick without a forced update.
                    boExistsUpdateFile = false;
                }

                // Without a forced update, the counter goes from 1 to 60 over 60 ticks, so the
                // check runs once every 60 seconds.
                if (++m_cnSeconds >= 60)
                {
                    m_cnSeconds = 0;

                    try
                    {                        
                        try
                        {
                            IsLicenceCheckInProgress = true;
                            Exception checkKeyException = null;

                            // The forced-update flag is passed on to the check, and any exception
                            // the check reports through the callback is kept for the stored state.
                            CyclicLicenceCheckResult cyclicLicenceCheckResult = m_licCheck.CheckKey(m_licfile, boExistsUpdateFile, (exception) => 
                            {
                                checkKeyException = exception;
                            });

                            // Ok and Outdated both count as a usable licence: both keep the server
                            // running or start it again.
                            if (cyclicLicenceCheckResult.FileState == LicFileState.Ok ||
                                cyclicLicenceCheckResult.FileState == LicFileState.Outdated)
                            {
                                CurrentLicFileState = new LicFileStateContainerBuilder()
                                    .Use(CurrentLicFileState)
                                    .Use(cyclicLicenceCheckResult.FileState, checkKeyException)
                                    .Build(!cyclicLicenceCheckResult.IsUpdatedFromSource);

                                // Under the lock that StopServer holds, a tick whose check
                                // StopServer has disabled meanwhile starts nothing.
                                lock (m_serverLock)
                                {
                                    // A restart happens only when the server is stopped and
                                    // checking is still enabled, that is, after an earlier lost
                                    // licence and not after StopServer.
                                    if (!IsRunning && m_licCheck.Enabled)
                                    {
                                        m_log.Info("Lannozo-Licence recovered.");
                                        ServiceEventLog.Instance.WriteEntry("Lannozo-Licence recovered.", EventLogEntryType.Information);
                                        StartServerOnly();                                    
                                    }
                                }
                            }
                            else
                            {
                                // Any other state stops a running server. If the server is already
                                // stopped, only the state is recorded.
                                CurrentLicFileState = new LicFileStateContainerBuilder()
                                    .Use(CurrentLicFileState)
                                    .Use(cyclicLicenceCheckResult.FileState, checkKeyException)
                                    .Build(!cyclicLicenceCheckResult.IsUpdatedFromSource);

                                lock (m_serverLock)
                                {
                                    if (IsRunning)
                                    {
                                        m_log.Info("Lannozo-Licence lost.");
                                        ServiceEventLog.Instance.WriteEntry("Lannozo-Licence lost.", EventLogEntryType.Warning);
                                        StopServerOnly();                                    
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // An exception from the check is stored as state Error with that
                            // exception. The server is left as it was, neither started nor
                            // stopped.
                            m_log.Error(e);

                            CurrentLicFileState = new LicFileStateContainerBuilder()
                                    .Use(CurrentLicFileState)
                                    .Use(LicFileState.Error, e)
                                    .Build(false);
                        }
                    }
                    finally
                    {
                        // Cleared even when the check throws, so later ticks look for the job file
                        // again.
                        IsLicenceCheckInProgress = false;
                    }

                    // This task is not depending on the expiry information.
                    if (++m_cnMinutes >= 60)
                    {
                        m_cnMinutes = 0;

                        try
                        {
                            m_userlist.Truncate();
                        }
                        catch (Exception ex)
                        {
                            m_log.Error(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex);
            }
        }

        /// <summary>
        /// Failures, for example after the timer was disposed, are logged and not rethrown, so
        /// StartServer and StopServer carry on.
        /// </summary>
        private void EnableTimer(bool boEnable)
        {
            try
            {
                if (boEnable)
                {
                    // fire in 5 sec., then every second
                    m_timer.Change(5000, 1000);
                }
                else
                {
                    // Timeout.Infinite disarms the timer. Failures, for example after disposal,
                    // are only logged.
                    m_timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }
            catch (Exception ex)
            {
                m_log.Error(ex.Message);
            }
        }

        private void Server_OnNewClient(ServerClientHandler ch, Socket s)
        {
            // Both handlers are attached before subscribers hear about the client, so a login or
            // close from this client cannot be missed.
            ch.OnClientLogin += new ServerClientHandler.ClientLoginEventHandler(ClientHandler_OnClientLogin);
            ch.OnSocketClosed += new ClientHandler.SocketClosed(ClientHandler_OnSocketClosed);

            // The handler has not started yet, so its own ClientEndPoint is still null here.
            Call_OnNewClient(ch.ClientDetails.EndPoint);
        }

        /// <summary>
        /// Starts only the TCP listener, for both the initial start and the timer's recovery. It
        /// throws if a server exists. It reads the port from the saved parameters each time, so a
        /// changed PortNr takes effect here.
        /// </summary>
        private void StartServerOnly()
        {
            if (m_server != null)
            {
                throw new Exception("Server is running.");
            }

            LicServerParams licserverparams = LicServerParams.Load();

            m_log.Info("Creating TCP Server on port: '" + Convert.ToString(licserverparams.PortNr) + "'");

            m_server = new LicenceServerHandler(licserverparams.PortNr, m_licfile);

            m_server.OnNewClient += new LicenceServerHandler.NewClient(Server_OnNewClient);

            // Both messages are the protocol code followed by the assembly title and version.
            m_server.WelcomeMessage = ProtocolParser.SRV_100_WELCOME + " " + GetAssemblyNameAndVersion();
                
            m_server.RejectionMessage = ProtocolParser.SRV_303_NO_LICENCE + " " + GetAssemblyNameAndVersion();

            // Any sessions in the user list belong to a previous run, so all of them are logged
            // out and saved before listening starts.
            m_userlist.LogOutAll();
            m_userlist.Save();

            try
            {
                int isServerStarted = m_server.StartServer();
                // A return value of 0 or less counts as failure, and the value is included in the
                // message.
                if (0 >= isServerStarted)
                {
                    throw new Exception("Server could not be started. " + isServerStarted.ToString());
                }
                m_log.Info("Server has started.");
            }
            catch (Exception ex)
            {
                m_log.Error("StartServer: Cannot start server. Exception: " + ex.Message);

                // On failure the partly started server is stopped and the field cleared, so
                // IsRunning stays false before the exception is rethrown.
                if (m_server != null)
                {
                    m_server.StopServer();
                    m_server = null;
                }
                throw;
            }
        }

        /// <summary>
        /// Stops and clears the TCP server, then logs out every user in the list, because their
        /// connections are gone. Errors are logged and rethrown to the caller.
        /// </summary>
        private void StopServerOnly()
        {
            try
            {
                m_log.Info("Try to stop server.");

                if (m_server != null)
                {
                    m_server.StopServer();
                    m_server = null;

                    // After server was killed/stopped, close all connection in log
                    m_userlist.LogOutAll();
                    m_userlist.Save();

                    m_log.Info("Server stopped.");
                }
                else
                {
                    m_log.Info("Server is not running.");
                }
            }
            catch (Exception ex)
            {
                m_log.Error("An unexpected exception occured while stopping the tcp server.", ex);
                throw;
            }
        }
    }
}
