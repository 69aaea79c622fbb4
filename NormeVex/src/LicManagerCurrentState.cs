/*
 * Holds a serializable snapshot of the licence manager's state: the logged-in client count, serial
 * number, version string, port, and the licence file's expiry and state objects. The full
 * constructor chains to the empty one for defaults and then overwrites them. GetMembers lists the
 * serializable members via FormatterServices, and ToString gives a one-line summary.
 */
using System;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;

using NormeVex.LicenceFile;

namespace NormeVex
{
	[Serializable]
	internal class LicManagerCurrentState
	{
		public LicManagerCurrentState()
		{
			PortNr = 0;
			ClientsLoggedIn = 0;
			SerialNumber = string.Empty;
			WulimaVersion = string.Empty;
		}

		/// <summary>
		/// Expiry information is required, while the licence file state may be null; the
		/// parameterless constructor leaves both get-only properties null.
		/// </summary>
		public LicManagerCurrentState(int clientsLoggedInCount,
									  string serialNumber,
									  string versionString,
									  int portNr,
									  LicFileExpiryInformation licFileExpiryInformation,
									  LicFileStateContainer licFileStateContainer) : this()
		{
			ClientsLoggedIn = clientsLoggedInCount;
			SerialNumber = serialNumber;
			WulimaVersion = versionString;
			PortNr = portNr;
			LicFileExpiryInformation = licFileExpiryInformation ?? throw new ArgumentNullException("licFileExpiryInformation");
			LicFileState = licFileStateContainer;
		}

		public int ClientsLoggedIn { get; set; }

		public LicFileExpiryInformation LicFileExpiryInformation { get; }

		public LicFileStateContainer LicFileState { get; }

		public int PortNr { get; set; }

		public string SerialNumber { get; set; }

		public string WulimaVersion { get; set; }

		public MemberInfo[] GetMembers()
		{
			return FormatterServices.GetSerializableMembers(GetType());
		}

		public override string ToString()
		{
			StringBuilder retVal = new StringBuilder(512);

			// Example: version "v", serial "s" and 2 clients give "Version: v/SN: s/Clients: 2".
			retVal.Append("Version: " + WulimaVersion);
			retVal.Append("/SN: " + SerialNumber);
			retVal.Append("/Clients: " + ClientsLoggedIn);

			return retVal.ToString();
		}
	}
}
