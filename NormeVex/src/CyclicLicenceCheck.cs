/*
 * Throttles licence refreshes with a countdown that CheckKey decrements on each call while
 * enabled; at zero, or when forced, it updates the licence from its source and caches the state,
 * otherwise it returns the cached state. Success reschedules the countdown, and a failure or
 * exception retries on the next call. Disabled checks always report Ok. CheckKey and the Enabled
 * setter share one lock.
 */
using System;
using System.Reflection;

using log4net;

using WuLiTools.Application;

using NormeVex.LicenceFile;

namespace NormeVex
{
    internal class CyclicLicenceCheck
    {
        #region Static
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// The countdown is primed but checking starts disabled, so CheckKey reports Ok until
        /// Enabled is set to true.
        /// </summary>
        public CyclicLicenceCheck()
        {
            InitializeNextLicenceCheck();
            m_enabled = false;
        }

        //Disable licence check while calling UpdateLicence and set to TCP Server licence.
        //Registered users my have a second TCP connection with the new license file.
        private bool m_enabled;
        public bool Enabled
        {
            get { return m_enabled; }
            // Either direction drops any cached failure back to Ok, and enabling restarts the
            // countdown rather than keeping a leftover value.
            set
            {
                lock (m_syncRoot)
                {
                    m_lastLicFileStateState = LicFileState.Ok;
                    m_enabled = value;
                    if (m_enabled)
                    {
                        InitializeNextLicenceCheck();
                    }
                }
            }
        }

        private readonly Random m_random = new Random();
        private readonly object m_syncRoot = new object();
        LicFileState m_lastLicFileStateState = LicFileState.Ok;
        private volatile int m_nextLicenceCheckRemainingMinutes = 1;

        public CyclicLicenceCheckResult CheckKey(LicFileManager licFile, bool forceCheck, Action<Exception> exceptionHandler)
        {
            lock (m_syncRoot)
            {
                LicFileState fileState = LicFileState.Unknown;
                LicFileSource fileSource = licFile.WulimaSettings.LicenceSource;
                bool isUpdatedFromSource = false;
                // The non-short-circuit | below makes the countdown tick even on a forced check;
                // e.g. with 3 left, calls leave 2, then 1, and the third call reaches 0 and
                // refreshes.
                if (m_enabled)
                {
                    //check if licence check is due...
                    if ((--m_nextLicenceCheckRemainingMinutes <= 0) | forceCheck)
                    {
                        try
                        {
                            // Set before the update, so the result still reports a refresh attempt
                            // when UpdateLicence throws.
                            isUpdatedFromSource = true;
                            fileState = licFile.UpdateLicence(exceptionHandler);
                            m_lastLicFileStateState = fileState;
                            if (fileState == LicFileState.Ok)
                            {
                                RandomizeNextLicenceCheck(fileSource);
                            }
                            else
                            {
                                //next minute
                                m_nextLicenceCheckRemainingMinutes = 1;
                            }
                        }
                        catch (Exception ex)
                        {
                            m_log.Error(ex);
                            m_lastLicFileStateState = LicFileState.Error;
                            //next minute
                            m_nextLicenceCheckRemainingMinutes = 1;
                        }
                    }
                    //use the (possibly) cached result
                    fileState = m_lastLicFileStateState;
                }
                else
                {
                    //Disabled => always OK
                    fileState = LicFileState.Ok;
                }
                // Reports the countdown as it stands after this call, already rescheduled if a
                // refresh just ran.
                return new CyclicLicenceCheckResult(forceCheck, fileState, fileSource, m_nextLicenceCheckRemainingMinutes, isUpdatedFromSource);
            }
        }

        /// <summary>
        /// Outside debug builds the countdown is one call; in debug builds it is a random 5 to 24,
        /// as Random.Next excludes its upper bound.
        /// </summary>
        private void InitializeNextLicenceCheck()
        {
            if (!ApplicationContext.IsDebug)
            {
                m_nextLicenceCheckRemainingMinutes = 1;
            }
            else
            {
                m_nextLicenceCheckRemainingMinutes = m_random.Next(5, 25);
            }
        }

        private void RandomizeNextLicenceCheck(LicFileSource licFileSrc)
        {
            if (!ApplicationContext.IsDebug)
            {
                InitializeNextLicenceCheck();
            }
            else
            {
                // For the web licence server the debug interval widens to 5 to 239 calls.
                if (licFileSrc == LicFileSource.LannozoWebLicenceServer)
                {
                    //relax the webserver, isn't user configurable
                    m_nextLicenceCheckRemainingMinutes = m_random.Next(5, 240);
                }
                else
                {
                    m_nextLicenceCheckRemainingMinutes = m_random.Next(5, 25);
                }
            }
        }
    }
}
