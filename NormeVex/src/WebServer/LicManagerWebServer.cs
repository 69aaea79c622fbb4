/*
 * Hosts the licence manager's embedded HTTP server. A static constructor picks the template and
 * HTML root folders: the source tree in debug builds, the application folder otherwise. It also
 * sets up DotLiquid templates for the whole process. Start builds an EmbedIO server with a
 * static-file folder, an /api web API and page modules, then blocks through WebServerStarter until
 * the server listens or stops while loading. Controllers and pages reach the LicenceManager only
 * through the accessor delegate, so each call reads whatever instance it returns at that moment.
 */
using EmbedIO;
using EmbedIO.Files;
using EmbedIO.WebApi;
using log4net;
using System;
using System.IO;
using System.Net;
using System.Reflection;
using NormeVex.WebServer.Controller;
using NormeVex.WebServer.Pages;
using WuLiTools.Application;

namespace NormeVex.WebServer
{
    internal class LicManagerWebServer : IDisposable
    {
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool m_disposedValue;
        private EmbedIO.WebServer m_webServer;

        /// <summary>
        /// Runs once before the type is first used. The DotLiquid file system, naming convention
        /// and filter are static settings, so every template render in the process uses them.
        /// </summary>
        static LicManagerWebServer()
        {
            string templatesPath;

            if(ApplicationContext.IsDebug)
            {
                // Climbs four folders up from the build output to the project's WebServer folder,
                // so debug runs serve templates and static files straight from the source tree.
                templatesPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\NormeVex\WebServer\Templates\"));
                HtmlRootPath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"..\..\..\..\NormeVex\WebServer\"));
            }
            else
            {
                templatesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"WebServer/Templates/");
                HtmlRootPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"WebServer/");
            }

            DotLiquid.Template.FileSystem = new DotLiquid.FileSystems.LocalFileSystem(templatesPath);
            DotLiquid.Template.NamingConvention = new DotLiquid.NamingConventions.CSharpNamingConvention();
            DotLiquid.Template.RegisterFilter(typeof(NormeVex.WebServer.Filters.ResourceFilter));
        }

        public LicManagerWebServer(Func<LicenceManager> licenceManagerAccessor)
        {
            // The accessor is stored, not called; a null argument fails here rather than on the
            // first request.
            LicenceManagerAccessor = licenceManagerAccessor ?? throw new ArgumentNullException(nameof(licenceManagerAccessor));
        }

        public static string HtmlRootPath { get; }

        public Func<LicenceManager> LicenceManagerAccessor { get; }

        /// <summary>
        /// A value of zero or less is replaced by 4104 and written back when Start builds the
        /// prefix.
        /// </summary>
        public int PortNr { get; set; }

        public bool ShowUtcTime { get; set; }

        /// <summary>
        /// Content caching for static files is off in debug builds.
        /// </summary>
        public bool UseFileCache { get; private set; } = !ApplicationContext.IsDebug;

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public bool Start()
        {
            // Returns false without building a server when HttpListener is not supported.
            if(!HttpListener.IsSupported)
                return false;

            string prefix = CreatePrefix();
            m_webServer = CreateWebServer(prefix);

            // Blocks until the server reaches Listening or stops during loading. A fault from
            // RunAsync is rethrown here as an AggregateException; otherwise the result says
            // whether Listening was reached.
            using(var starter = new WebServerStarter(m_webServer))
            {
                starter.Start();

                if(starter.StartupException != null)
                    throw starter.StartupException;

                // Disposing the starter only unsubscribes it and frees its wait handles; the
                // server keeps running.
                return starter.StartupResult.Value;
            }
        }

        public void Stop()
        {
            try
            {
                m_webServer?.Dispose();
            }
            finally
            {
                // Clearing the field in finally leaves it null even if the server's Dispose
                // throws.
                m_webServer = null;
            }
        }

        /// <summary>
        /// Unlike Stop, this leaves m_webServer set. m_disposedValue makes later calls no-ops.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if(!m_disposedValue)
            {
                if(disposing)
                {
                    m_webServer?.Dispose();
                }

                m_disposedValue = true;
            }
        }

        private string CreatePrefix()
        {
            if(PortNr <= 0)
                PortNr = 4104;

            return $"http://*:{PortNr}/";
        }

        private EmbedIO.WebServer CreateWebServer(string url)
        {
            var server = new EmbedIO.WebServer(o => o
                .WithUrlPrefix(url)
                .WithMode(HttpListenerMode.EmbedIO))
                .WithStaticFolder("/static/", Path.Combine(HtmlRootPath, "static") ?? string.Empty, true, m => m
                        .WithContentCaching(UseFileCache))
                .WithWebApi("/api", m => m.WithController(() =>
                  {
                      // LicServerParams.Load runs on each call of the delegate, not once here.
                      var licServerParamsAccessor = new Func<LicServerParams>(() => LicServerParams.Load());

                      // Each delegate calls LicenceManagerAccessor when it is invoked, so state,
                      // licence file state and forced updates use the current manager.
                      return new NormeVex.WebServer.Controller.ServiceController(() =>
                      {
                          var licenceManager = LicenceManagerAccessor();
                          return licenceManager.GetCurrentState();
                      },
                      () =>
                      {
                          var licenceManager = LicenceManagerAccessor();
                          return licenceManager.CurrentLicFileState;
                      },
                      () =>
                      {
                          var licenceManager = LicenceManagerAccessor();

                          // An update counts as pending while a check runs or while the
                          // force-update file exists.
                          return licenceManager.IsLicenceCheckInProgress || licenceManager.IsForceLicenceUpdateFileExists();
                      },
                      () =>
                      {
                          var licenceManager = LicenceManagerAccessor();
                          licenceManager.ForceLicenceUpdate();
                      },
                      licServerParamsAccessor,
                      () =>
                      {
                          return LicenceManagerAccessor().LicFileManager;
                      });
                  }).WithController(() => new DebugController(() => LicenceManagerAccessor().LicFileManager)))
                .WithModule(ActionModuleFactory.Create(new PreferencesWebPage(() => LicServerParams.Load())))
                .WithModule(ActionModuleFactory.Create(new LicenceStatesWebPage(() =>
                {
                    return NormeVex.WebServer.Drops.DropFactory.CreateLicFileStateContainerDrops();
                }, () => LicServerParams.Load())))
                .WithModule(ActionModuleFactory.Create(new ClientDetailsWebPage((clientId) =>
                {
                    return NormeVex.WebServer.Drops.DropFactory.CreateClientInfoDrop(clientId);
                })));

            // The debug page is added only when the application was launched with the verbose
            // flag.
            if(ApplicationContext.ApplicationLaunchArgs.Verbose)
            {
                server.WithModule(ActionModuleFactory.Create(new DebugWebPage(() => LicenceManagerAccessor().LicFileManager)));
            }

            // The index page is registered after all the other modules. Its application info drop
            // gets a delegate for the current state, not a fixed state value.
            server.WithModule(ActionModuleFactory.Create(
                    new IndexWebPage(
                        NormeVex.WebServer.Drops.DropFactory.CreateApplicationInfoDrop(
                            () => LicenceManagerAccessor().GetCurrentState()),
                        NormeVex.WebServer.Drops.DropFactory.CreateClientInfoDropListGenerator(), () => LicServerParams.Load())));

            // Logs every state change with the port, including those seen during startup.
            server.StateChanged += (s, e) => m_log.Info($"WebServer New State on port '{PortNr}' - {e.NewState}");

            return server;
        }
    }
}
