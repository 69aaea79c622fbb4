using System;
using System.Diagnostics;
using System.Reflection;
using log4net;

namespace WuLiTools
{
    /// <summary>
    /// Writes to the system's event log (under Mono where MONO_EVENTLOG_TYPE says). A failing write
    /// is only logged, so reporting an event never breaks the caller's work.
    /// </summary>
    public sealed class ServiceEventLog
    {
        private const string EVENT_SOURCE = "NormeVex";
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ServiceEventLog() { }

        public static ServiceEventLog Instance { get; } = new ServiceEventLog();

        public void WriteEntry(string message, EventLogEntryType type)
        {
            WriteEntry(message, type, 0, null);
        }

        public void WriteEntry(string message, EventLogEntryType type, int eventId, Exception exception)
        {
            try
            {
                string text = exception == null ? message : message + Environment.NewLine + exception;
                EventLog.WriteEntry(EVENT_SOURCE, text, type, eventId);
            }
            catch (Exception ex)
            {
                m_log.Warn("The event log entry could not be written: " + message, ex);
            }
        }
    }
}
