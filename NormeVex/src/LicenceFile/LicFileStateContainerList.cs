/*
 * Thread-safe history of licence file states for the whole process, newest first and capped at
 * 1000 entries. Every member takes the same static lock; Truncate runs inside Add's lock and takes
 * it again, which Monitor allows.
 */
using System.Collections.Generic;
using System.Linq;

namespace NormeVex.LicenceFile
{
    /// <summary>
    /// A container list for licence file objects.
    /// </summary>
    internal class LicFileStateContainerList
    {
        const int MAX_LENGTH = 1000;

        private static readonly LicFileStateContainerList m_instance = new LicFileStateContainerList();

        private static readonly object m_mutex = new object();

        private readonly List<LicFileStateContainer> m_list = new List<LicFileStateContainer>();

        /// <summary>
        /// Prevents a default instance of the <see cref="LicFileStateContainerList"/> class from being created.
        /// </summary>
        protected LicFileStateContainerList()
        {
        }

        /// <summary>
        /// Gets the singleton instance.
        /// </summary>
        /// <value>The instance.</value>
        public static LicFileStateContainerList Instance
        {
            get
            {
                lock (m_mutex)
                {
                    return m_instance;
                }
            }
        }

        public void Add(LicFileStateContainer item)
        {
            lock (m_mutex)
            {
                // Inserting at index 0 lets GetCurrent return the latest entry; when a 1001st
                // entry arrives, Truncate drops the oldest one from the end.
                m_list.Insert(0, item);
                Truncate();
            }
        }

        public List<LicFileStateContainer> Copy()
        {
            lock (m_mutex)
            {
                // Returns a new list, so callers can enumerate it without holding the lock; the
                // container objects are the same ones the history holds.
                return new List<LicFileStateContainer>(m_list);
            }
        }

        public LicFileStateContainer GetCurrent()
        {
            lock (m_mutex)
            {
                // Returns null when nothing has been added yet.
                return m_list.FirstOrDefault();
            }
        }

        void Truncate()
        {
            lock (m_mutex)
            {
                while (m_list.Count > MAX_LENGTH)
                {
                    m_list.RemoveAt(m_list.Count - 1);
                }
            }
        }
    }
}
