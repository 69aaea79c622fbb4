using System;
using System.Collections.Specialized;

using WuLiTools;

using NormeVex.AccessRules;

namespace NormeVex
{
    public sealed class ClientBouncer
    {
        private ClientBouncer() { }

        /// <summary>
        /// Created eagerly by the static initializer; the private constructor keeps this the only
        /// instance.
        /// </summary>
        private static readonly ClientBouncer m_instance = new ClientBouncer();

        public static ClientBouncer Instance
        {
            get { return m_instance; }
        }

        public const int MAX_TCP_CONNECTIONS = 1000;
        public const string INI_SECTION_WULIMA = "Wulima";

        #region Access Rules
        private readonly SoftwareAccessRuleList m_softwareAccessRuleList = new SoftwareAccessRuleList();

        public SoftwareAccessRuleList Rules
        {
            get { return m_softwareAccessRuleList; }
        }
        #endregion

        /// <returns>false: Too many instances are already running, true: Client is allowed to run</returns>
        public static ClientBouncerEnterResult TryEnter(string clientAppCode)
        {
            SoftwareAccessKey key = new SoftwareAccessKey(clientAppCode);
            SoftwareAccessRule rule = Instance.GetRule(key);
            if (rule == null)
            {
                //Access Rule not found
                return new ClientBouncerEnterResult();
            }
            // A session counts as running only if it logged in before now (both in UTC, as
            // LogInTime is) and has no logout time yet; the limit is reached once that count
            // equals MaxInstances, so a MaxInstances of zero rejects every client.
            int runningSessions = LicenceUserList.Instance.FindAll(rule).FindAll(u => { return u.LogInTime < DateTime.UtcNow && u.LogOutTime == DateTime.MinValue; }).Count;         
            if (runningSessions >= rule.MaxInstances)
            {
                //too many clients running
                return new ClientBouncerEnterResult();
            }
            //allow
            return new ClientBouncerEnterResult(true, key, rule);
        }

        #region Init/Unload
        public void Configure(IniFile ini)
        {
            // Clearing first makes a repeated Configure replace the rules instead of appending
            // duplicates.
            LockUp();
            StringCollection iniKeys = IniFile.GetSectionKeys(ini.INI_Datei, INI_SECTION_WULIMA);
            if (iniKeys != null && iniKeys.Count > 0)
            {
                foreach (string iniKey in iniKeys)
                {
                    // Only keys of the Wulima section starting with "LC_" become rules; an empty
                    // or missing section leaves the list empty, so every TryEnter then fails.
                    if (iniKey.StartsWith("LC_"))
                    {
                        m_softwareAccessRuleList.Add(new SoftwareAccessRule(iniKey, ini));
                    }
                }
            }
        }

        public SoftwareAccessRule GetRule(SoftwareAccessKey key)
        {
            return m_softwareAccessRuleList.Find(key);
        }

        public void LockUp()
        {
            m_softwareAccessRuleList.Clear();
        }
        #endregion
    }
}
