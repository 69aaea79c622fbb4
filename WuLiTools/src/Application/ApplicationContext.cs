using System;
using Appccelerate.EventBroker;

namespace WuLiTools.Application
{
    /// <summary>
    /// Process-wide application state: the launch arguments, the instance-aware file names and the
    /// event broker.
    /// </summary>
    public static class ApplicationContext
    {
        public static ApplicationLaunchArgs ApplicationLaunchArgs { get; set; } = new ApplicationLaunchArgs();

        public static ApplicationFileNameBuilder ApplicationFileNameBuilder { get; } = new ApplicationFileNameBuilder();

        public static IEventBroker ApplicationEventBroker { get; } = new EventBroker();

        /// <summary>
        /// True in a Debug build only.
        /// </summary>
#if DEBUG
        public static bool IsDebug => true;
#else
        public static bool IsDebug => false;
#endif

        public static DateTime ServiceStartupTimestampUtc { get; set; } = DateTime.UtcNow;
    }
}
