/*
 * Carries a client's details together with the access key and rule chosen for its login; the
 * second constructor unpacks both from a bouncer result. Outside the assembly, handlers see only
 * Key and Rule.
 */
using System;

using NormeVex.AccessRules;

namespace NormeVex
{
	public class OnClientLoginEventArgs : EventArgs
	{
		internal OnClientLoginEventArgs(ServerClientDetails clientInfo,
										SoftwareAccessKey key,
										SoftwareAccessRule rule)
		{
			ClientDetails = clientInfo;
			this.Key = key;
			this.Rule = rule;
		}

		internal OnClientLoginEventArgs(ServerClientDetails clientInfo, ClientBouncerEnterResult tryLoginResult) :
			this(clientInfo, tryLoginResult.Key, tryLoginResult.Rule)
		{

		}

		public SoftwareAccessKey Key { get; private set; }

		public SoftwareAccessRule Rule { get; private set; }

		internal ServerClientDetails ClientDetails { get; }
	}
}
