using log4net;
using System;
using System.Reflection;
using System.Xml.Serialization;
using WuLiTools;

namespace NormeVex.AccessRules
{
    /// <summary>
    /// Describes a Access Rule for a Software Variant.
    /// </summary>
    [Serializable()]
    public class SoftwareAccessRule
    {
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const int INI_KEY_VALUE_INFINITE_SWCNT = -1;

        public const string INI_SECTION_KEY_START_SWCNT = "LC_";

        public SoftwareAccessRule()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SoftwareAccessRule"/> class from a wulima ini file.
        /// </summary>
        /// <param name="iniKey">The ini key e.g. 'LC_SWQUALIFIER'.</param>
        /// <param name="ini">The ini.</param>
        /// <exception cref="ArgumentException">The ini-key does not start with the expected string.;iniKey</exception>
        public SoftwareAccessRule(string iniKey, IniFile ini)
        {
            if (!iniKey.StartsWith(INI_SECTION_KEY_START_SWCNT))
            {
                throw new ArgumentException("The ini-key does not start with the expected string.", "iniKey");
            }

            SoftwareIdentifier = iniKey.Substring(INI_SECTION_KEY_START_SWCNT.Length).ToUpper();
            MaxInstances = ini.ReadVal("Wulima", iniKey);
            if (MaxInstances == INI_KEY_VALUE_INFINITE_SWCNT)
            {
                MaxInstances = Int32.MaxValue;
            }
        }

        public int CurrentUsedInstances
        {
            get
            {
                try
                {
                    return ((LicenceUserList)LicenceUserList.Instance.Load().Clone()).FindAll(this).FindAll(user =>
                    {
                        return user.LogOutTime == DateTime.MinValue ? true : false;
                    }).Count;
                }
                catch (Exception ex)
                {
                    m_log.Error(ex);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Gets or sets the max instances.
        /// </summary>
        /// <value>The max instances.</value>
        public int MaxInstances { get; set; }

        /// <summary>
        /// Gets or sets the modus.
        /// </summary>
        /// <value>The modus.</value>
        public string Modus { get; set; }

        /// <summary>
        /// Gets or sets the software identifier.
        /// </summary>
        /// <value>The software identifier.</value>
        public string SoftwareIdentifier { get; set; }

        /// <summary>
        /// Determines whether the specified <see cref="object" />, is equal to this instance.
        /// </summary>
        /// <param name="obj">The <see cref="object" /> to compare with this instance.</param>
        /// <returns>
        ///   <c>true</c> if the specified <see cref="object" /> is equal to this instance; otherwise, <c>false</c>.
        /// </returns>
        public override bool Equals(object obj)
        {
            SoftwareAccessRule rule = obj as SoftwareAccessRule;

            if (rule == null)
            {
                return false;
            }

            if (rule.SoftwareIdentifier.Equals(this.SoftwareIdentifier) && rule.Modus == this.Modus)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns a hash code for this instance.
        /// </summary>
        /// <returns>
        /// A hash code for this instance, suitable for use in hashing algorithms and data structures like a hash table.
        /// </returns>
        public override int GetHashCode()
        {
            int hashCode = 0;

            if (!String.IsNullOrEmpty(SoftwareIdentifier))
            {
                hashCode ^= SoftwareIdentifier.GetHashCode();
            }

            if (!String.IsNullOrEmpty(Modus))
            {
                hashCode ^= Modus.GetHashCode();
            }

            hashCode ^= MaxInstances.GetHashCode();

            return hashCode;
        }

    }
}
