using System;

namespace WuLiTools
{
    /// <summary>
    /// Measures the time since the last trigger, or since creation where none came.
    /// </summary>
    public class TimeOut
    {
        private DateTime m_lastTriggerUtc = DateTime.UtcNow;

        public void Trigger()
        {
            m_lastTriggerUtc = DateTime.UtcNow;
        }

        public bool Expired(int seconds)
        {
            return DateTime.UtcNow - m_lastTriggerUtc >= TimeSpan.FromSeconds(seconds);
        }
    }
}
