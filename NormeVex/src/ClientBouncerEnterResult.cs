/*
 * Carries an entry attempt's outcome; the parameterless constructor builds a refusal with a null
 * key and rule.
 */
using NormeVex.AccessRules;

namespace NormeVex
{
    public class ClientBouncerEnterResult
    {
        public ClientBouncerEnterResult()
        {
            Succuess = false;
            Key = null;
            Rule = null;
        }

        public ClientBouncerEnterResult(bool success, SoftwareAccessKey key, SoftwareAccessRule rule)
        {
            Succuess = success;
            Key = key;
            Rule = rule;
        }

        /// <summary>
        /// Only a constructor can set this, unlike Key and Rule.
        /// </summary>
        public bool Succuess { get; private set; }

        public SoftwareAccessKey Key { get; set; }

        public SoftwareAccessRule Rule { get; set; }
    }
}
