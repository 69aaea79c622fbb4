/*
 * Records one login session, built from a connection's client details and access rule, with login
 * and logout times taken in UTC. A LogOutTime of DateTime.MinValue marks a session still open,
 * which GetLogInDuration measures up to the current time.
 */
using NormeVex.AccessRules;

using System;
using System.Xml.Serialization;

namespace NormeVex
{
	/// <summary>
	/// Represents a user entity which is logged in
	/// </summary>
	[Serializable]
	public class LicenceUser
	{
		/// <summary>
		/// Needed by XmlSerializer, which restores only the public properties; AccessRule and the
		/// client details are not serialized.
		/// </summary>
		public LicenceUser()
		{
		}

		internal LicenceUser(ServerClientDetails clientInfo, SoftwareAccessRule accessRule) : this()
		{
			InternalClientDetails = clientInfo;

			Name = clientInfo.ClientSoftwareLabel;

			LogInTime = DateTime.UtcNow;
			IP = clientInfo.EndPoint.Address.ToString();
			PortNr = clientInfo.EndPoint.Port;
			LogOutTime = DateTime.MinValue;
			AccessRule = accessRule;
		}

		[XmlIgnore]
		public SoftwareAccessRule AccessRule { get; set; }

		[XmlIgnore]
		internal ServerClientDetails InternalClientDetails { get; }

		public string IP { get; set; }

		public DateTime LogInTime { get; set; }

		public DateTime LogOutTime { get; set; }

		public string Name { get; set; }

		public int PortNr { get; set; }

		public TimeSpan GetLogInDuration()
		{
			DateTime endTime;

			// Example: a session logged in at 10:00 UTC and still open at 10:45 UTC gives 45
			// minutes.
			if (LogOutTime == DateTime.MinValue)
				endTime = DateTime.UtcNow;
			else
				endTime = LogOutTime;

			return (endTime - LogInTime);
		}

		public override string ToString()
		{
			return (Name + ";" + IP + ":" + PortNr.ToString() + ";" + LogInTime.ToString() + ";" + LogOutTime.ToString() + ";");
		}
	}
}
