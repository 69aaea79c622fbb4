/*
 * Describes one connection: a fresh Guid per instance, an endpoint fixed at creation, and a
 * mutable label, disconnect reason and last protocol, which the server reads for idle timeouts.
 */
using System;
using System.Net;

namespace NormeVex
{
	/// <summary>
	/// Stores information of the server connected client
	/// </summary>
	internal class ServerClientDetails
	{
		internal ServerClientDetails(IPEndPoint ipEndPoint)
		{
			Id = Guid.NewGuid();
			EndPoint = ipEndPoint;
		}

		internal string ClientSoftwareLabel { get; set; }

		internal ServerClientDisconnectedReasons DisconnectedReason { get; set; }

		internal IPEndPoint EndPoint { get; }

		internal Guid Id { get; }

		internal ServerProtocolDetails LastProtocol { get; set; }
	}
}
