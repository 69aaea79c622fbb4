/*
 * Pairs a connection's new client details with a ServerProtocolParser built over this handler,
 * those details and the licence file manager. Call_ClientLogin raises OnClientLogin and does
 * nothing when no handler is subscribed.
 */
using log4net;

using System.Net;

using TorsaNix;

using NormeVex.LicenceFile;

namespace NormeVex
{
	public class ServerClientHandler : ClientHandler
	{
		public ServerClientHandler(LicFileManager licFile, IPEndPoint ipEndPoint)
		{
			ClientDetails = new ServerClientDetails(ipEndPoint);
			Parser = new ServerProtocolParser(this, ClientDetails, licFile);
		}

		public delegate void ClientLoginEventHandler(object sender, OnClientLoginEventArgs args);

		public event ClientLoginEventHandler OnClientLogin;

		internal ServerClientDetails ClientDetails { get; }

		public void Call_ClientLogin(OnClientLoginEventArgs args)
		{
			OnClientLogin?.Invoke(this, args);
		}
	}
}
