using EmbedIO;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace NormeVex.WebServer
{
    /// <summary>
    /// Blocks the caller until an EmbedIO server reaches Listening, or stops while loading and its
    /// RunAsync ends, with or without a fault.
    /// </summary>
    internal class WebServerStarter : IDisposable
    {
        private bool m_disposedValue;
        private readonly AutoResetEvent m_errorMutex = new AutoResetEvent(false);
        private readonly AutoResetEvent m_resultMutex = new AutoResetEvent(false);

        public WebServerStarter(IWebServer webServer)
        {
            WebServer = webServer ?? throw new ArgumentNullException(nameof(webServer));
            // Subscribing here, before RunAsync, means the transition out of Loading cannot be
            // missed.
            WebServer.StateChanged += WebServer_StateChanged;
        }

        public AggregateException StartupException { get; private set; }

        public bool? StartupResult { get; private set; }
        public IWebServer WebServer { get; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        internal bool Start()
        {
            // Only a freshly created server is accepted.
            if(WebServer.State != WebServerState.Created)
                throw new InvalidOperationException("Invalid web server state for starting.");

            // RunAsync is not awaited. The continuation runs when the run ends, stores its
            // exception (null without a fault) and then releases the error wait.
            WebServer.RunAsync(CancellationToken.None).ContinueWith(task =>
            {
                HandleStartupException(task.Exception);
                m_errorMutex.Set();
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);

            // Both events must be signalled before returning. The error event is set by the end of
            // the run or by reaching Listening. The result event is set by Listening or by Loading
            // to Stopped.
            m_errorMutex.WaitOne();

            m_resultMutex.WaitOne();

            return StartupResult.Value;
        }

        protected virtual void Dispose(bool disposing)
        {
            if(!m_disposedValue)
            {
                if(disposing)
                {
                    // Unsubscribing stops the server from calling back into a starter whose events
                    // are disposed.
                    WebServer.StateChanged -= WebServer_StateChanged;
                    m_errorMutex?.Dispose();
                    m_resultMutex?.Dispose();
                }

                m_disposedValue = true;
            }
        }

        private void HandleStartupException(AggregateException exception)
        {
            StartupException = exception;
        }

        private void WebServer_StateChanged(object sender, WebServerStateChangedEventArgs e)
        {
            if(e.OldState == WebServerState.Loading && e.NewState == WebServerState.Listening)
            {
                StartupResult = true;
                m_errorMutex.Set();
                m_resultMutex.Set();
            }
            else if(e.OldState == WebServerState.Loading && e.NewState == WebServerState.Stopped)
            {
                StartupResult = false;
                m_resultMutex.Set();
            }
        }
    }
}
