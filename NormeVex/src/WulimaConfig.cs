/*
 * Single shared instance exposing two read-only values from the application Settings; Lazy creates
 * it on first access to Instance and, in its default mode, only once across threads.
 */
using System;
using NormeVex.Properties;

namespace NormeVex
{
    public sealed class WulimaConfig
    {
        private WulimaConfig()
        {
            m_settings = new Settings();
        }
        private readonly Settings m_settings;

        public static WulimaConfig Instance { get { return m_lazy.Value; } }

        private static readonly Lazy<WulimaConfig> m_lazy = new Lazy<WulimaConfig>(() => new WulimaConfig());

        public bool EnableMultiInstanceMode { get { return m_settings.EnableMultiInstanceMode; } }

        public int MaxUserLogEntrys { get { return m_settings.MaxUserLogEntrys; } }
    }
}
