using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NormeVex.AccessRules
{
    /// <summary>
    /// A List for <see cref="SoftwareAccessRule"/>s.
    /// </summary>
    public class SoftwareAccessRuleList : List<SoftwareAccessRule>, ICloneable
    {
        /// <summary>
        /// Adds a rule to the list.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <exception cref="System.ArgumentException">A access rule for this software identifier still exists.;item</exception>
        public new void Add(SoftwareAccessRule item)
        {
            var existingItem = Find(this.SoftwareIdentifierMatch);

            if (existingItem != null)
            {
                throw new ArgumentException("A access rule for this software identifier still exists.", "item");
            }

            base.Add(item);
        }

        /// <summary>
        /// Creates a new object that is a copy of the current instance.
        /// </summary>
        /// <returns>
        /// A new object that is a copy of this instance.
        /// </returns>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        /// <summary>
        /// Searches for an element in a list, e.g. for matching a SoftwareAccessKey.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns></returns>
        public SoftwareAccessRule Find(SoftwareAccessKey key)
        {
            return Find(delegate (SoftwareAccessRule rule)
            {
                if (rule.SoftwareIdentifier.Equals(key.Identifier))
                {
                    return true;
                }

                return false;
            });

        }
        bool SoftwareIdentifierMatch(SoftwareAccessRule item)
        {
            foreach (SoftwareAccessRule rule in this)
            {
                if (rule.SoftwareIdentifier.Equals(item.SoftwareIdentifier))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
