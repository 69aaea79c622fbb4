using System.Collections.Generic;
using System.Linq;
using DotLiquid;
using NormeVex.Resources;

namespace NormeVex.AccessRules
{
    /// <summary>
    /// The seat rules of ClientBouncer for the index page: software identifier, seats in use and
    /// the maximum.
    /// </summary>
    internal class SoftwareAccessRuleListViewModel : Drop
    {
        private SoftwareAccessRuleListViewModel(IList<Hash> rules)
        {
            Rules = rules;
        }

        public IList<Hash> Rules { get; }

        internal static SoftwareAccessRuleListViewModel Create()
        {
            var rules = ClientBouncer.Instance.Rules.Select(rule => Hash.FromAnonymousObject(new
            {
                rule.SoftwareIdentifier,
                rule.CurrentUsedInstances,
                MaxInstances = rule.MaxInstances == int.MaxValue ? GlobalStrings.Unlimited : rule.MaxInstances.ToString(),
            }));

            return new SoftwareAccessRuleListViewModel(rules.ToList());
        }
    }
}
