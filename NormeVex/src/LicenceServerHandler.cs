using log4net;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

using TorsaNix;

using NormeVex.LicenceFile;

namespace NormeVex
{
	/// <summary>
	/// Accepts TCP clients on all interfaces, caps them at 1000, and runs two background sweeps
	/// that drop closed sockets every second and idle ones every ten seconds. Every read or write
	/// of m_clients happens under m_clientsLock.
	/// </summary>
	public class LicenceServerHandler : TcpListener
	{
		private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private readonly object m_clientsLock = new object();
		private readonly List<Socket> m_clients = new List<Socket>();
		private readonly LicFileManager m_licFileManager;
		/// <summary>
		/// A client counts as idle once this much time has passed since its last fully received
		/// protocol. Clients that never completed one are never closed for idleness.
		/// </summary>
		private readonly TimeSpan m_maxSocketIdleTimespan = TimeSpan.FromMinutes(16);
		private Thread m_cleanClientsThread, m_removeIdleConnectionsThread, m_serverThread;

		public LicenceServerHandler(int port, LicFileManager licFile) : base(IPAddress.Any, port)
		{
			m_licFileManager = licFile ?? throw new ArgumentNullException("licFile");
			WelcomeMessage = "Welcome on my server.\r\n";
			RejectionMessage = "Reached maximum number of connections.\r\n";
		}

		public int ClientCount
		{
			get
			{
				lock (m_clientsLock)
				{
					return m_clients.Count;
				}
			}
		}

		public string RejectionMessage { get; set; }

		public string WelcomeMessage { get; set; }

		public void CleanDisconnectedClientsThread()
		{
			m_log.Debug("CleanDisconnectedClientsThread started");

			try
			{
				while (true)
				{
					lock (m_clientsLock)
					{
						// The loop walks backwards because RemoveClient deletes from m_clients
						// inside it, and a forward index would skip the element after each
						// removal.
						for (int i = m_clients.Count - 1; i >= 0; i--)
						{
							Socket clientSocket = m_clients[i];
							if (!clientSocket.Connected)
							{
								// RemoveClient takes m_clientsLock again, which works only because
								// Monitor locks are reentrant on the same thread.
								RemoveClient(clientSocket, ServerClientDisconnectedReasons.SocketSignalsNotConnected);
							}
						}
					}

					// Sleeping outside the lock lets the accept thread add new sockets between
					// sweeps.
					Thread.Sleep(1000);
				}
			}
			catch (ThreadAbortException tx)
			{
				m_log.Debug("LicenceServerHandler, CleanDisconnectedClientsThread, ThreadAbortException");
				m_log.Debug(tx);
			}
			catch (Exception ex)
			{
				m_log.Error("LicenceServerHandler, CleanDisconnectedClientsThread, Exception");
				m_log.Error(ex);
			}
			m_log.Debug("CleanDisconnectedClientsThread end");
		}

		public void RemoveClient(Socket client, ServerClientDisconnectedReasons disconnectedReason)
		{
			try
			{
				// The endpoint stays null when the socket is already disconnected, so no logged-in
				// user gets a disconnect reason in that case, and only the socket is removed.
				IPEndPoint ipEndPoint = null;
				string clientSocketIP = "?";

				//null-checks in order to minimize sockets instantly remove risk,
				//rare, but sometimes Connected is still true, but the endpoint can no longer be read
				if (client != null && client.Connected)
				{
					ipEndPoint = GetRemoteEndPoint(client);
					clientSocketIP = ipEndPoint?.ToString() ?? clientSocketIP;
				}

				m_log.Info(string.Format("Server: Client with IP '{0}' should be removed from client list because of reason '{1}'.",
						   clientSocketIP, disconnectedReason));

				lock (m_clientsLock)
				{
					if (ipEndPoint != null)
					{
						// A user is matched by endpoint among those still logged in (LogOutTime is
						// MinValue), under the list's lock, as other clients log in meanwhile.
						// SingleOrDefault throws if two open sessions share an endpoint, and the
						// outer catch then logs it without removing the socket.
						LicenceUser clientWhichShouldBeRemovedFromList =
												LicenceUserList.Instance.FindSingleOrDefault(
													x => x.LogOutTime == DateTime.MinValue && x.InternalClientDetails.EndPoint.Equals(ipEndPoint));

						ServerClientDetails clientInfoWhichMatchesWithRemovedSocket =
												clientWhichShouldBeRemovedFromList?.InternalClientDetails;
						if (clientInfoWhichMatchesWithRemovedSocket != null)
							clientInfoWhichMatchesWithRemovedSocket.DisconnectedReason = disconnectedReason;
					}
					//ipEndPoint should be null as well, in this case no clientInfoWhichMatchesWithRemovedSocket is calculated

					//remove the client from the list
					if (client != null)
					{
						// Remove returns false when another sweep or the close event has already
						// removed this socket, so this error is logged for the second caller.
						if (m_clients.Remove(client))
						{
							m_log.Info(string.Format("Server: Client with IP '{0}' removed from client list because of reason '{1}'.",
												   clientSocketIP, disconnectedReason));

						}
						else
						{
							m_log.Error(string.Format("Server: Could not remove Client with IP '{0}' from client list with reason '{1}'.",
												   clientSocketIP, disconnectedReason));
						}
					}
					else
					{
						m_log.Error(string.Format("Server: Could not remove Client from client list with reason '{0}', because client is null.",
						                                   disconnectedReason));
					}
				}
			}
			catch (Exception ex)
			{
				m_log.Error(ex);
			}
		}

		public void RemoveIdleConnectionsThread()
		{
			m_log.Debug("RemoveIdleConnectionsThread started");

			try
			{
				while (true)
				{
					lock (m_clientsLock)
					{
						DateTime now = DateTime.UtcNow;
						for (int i = m_clients.Count - 1; i >= 0; i--)
						{
							Socket clientSocket = m_clients[i];
							// This runs for every listed socket, even closed ones. A socket whose
							// endpoint can no longer be read matches no user and is left to its
							// close event.
							IPEndPoint ipEndPoint = GetRemoteEndPoint(clientSocket);
							ServerClientDetails clientInfo = LicenceUserList.Instance.FindSingleOrDefault(x =>
								x.LogOutTime == DateTime.MinValue && x.InternalClientDetails.EndPoint.Equals(ipEndPoint))?.InternalClientDetails;

							if (clientInfo != null)
							{
								bool closeConnection = false;

								if (clientInfo.LastProtocol != null &&
									now.Subtract(clientInfo.LastProtocol.ProtocolReceivedCompletedTimestampUtc) > m_maxSocketIdleTimespan)
								{
									closeConnection = true;
									m_log.Info("The connection '" + clientInfo.ClientSoftwareLabel +
											   "' was identified as unnecessary because of an idle communication.");
								}

								if (closeConnection)
								{
									// The socket is removed before it is closed, while its endpoint can
									// still be read, so the user gets the idle reason; a socket that then
									// fails to close is still dropped from the list.
									RemoveClient(clientSocket, ServerClientDisconnectedReasons.LastRequestProtocolExceedsIdleTimeout);

									try
									{
										m_log.Info("Closing connection '" + clientInfo.ClientSoftwareLabel +
												   "' because of an idle communication.");
										// A zero timeout closes the socket at once and discards
										// any unsent data.
										clientSocket.Close(0);
									}
									catch (Exception ex)
									{
										m_log.Error("An unexpected exception occured while closing a socket connection because of idle state.", ex);
									}
								}
							}
						}
					}

					// Ten seconds between sweeps means a connection can stay open up to about 16
					// minutes 10 seconds before it is closed.
					Thread.Sleep(10000);
				}
			}
			catch (ThreadAbortException tx)
			{
				m_log.Debug("LicenceServerHandler, RemoveIdleConnectionsThread, ThreadAbortException");
				m_log.Debug(tx);
			}
			catch (Exception ex)
			{
				m_log.Error("LicenceServerHandler, RemoveIdleConnectionsThread, Exception");
				m_log.Error(ex);
			}

			m_log.Debug("RemoveIdleConnectionsThread end");
		}

		public void ServerThread()
		{
			m_log.Debug("ServerThread startet");

			try
			{
				while (true)
				{
					// AcceptSocket blocks. Stop() on the listener makes it throw a
					// SocketException, which ends this loop through the first catch.
					Socket socket = AcceptSocket();

					// The count is read outside the lock and the add happens later, so the 1000
					// cap holds on this single accept thread only.
					if (ClientCount >= ClientBouncer.MAX_TCP_CONNECTIONS)
					{
						try
						{
							// RejectionMessage already ends in CRLF, so the client receives an empty
							// line after it.
							byte[] bytes = Encoding.ASCII.GetBytes(RejectionMessage + "\r\n");
							socket.Send(bytes);

							m_log.Info("Server: Client rejected, IP: " + socket.RemoteEndPoint);
						}
						catch (SocketException sx)
						{
							// A client that has already reset its connection ends only its own
							// rejection, not the accept loop.
							m_log.Debug("Server: Error while rejecting client", sx);
						}
						finally
						{
							socket.Close(1000);
						}
					}
					else
					{
						IPEndPoint clientIPEndPoint = GetRemoteEndPoint(socket);
						if (clientIPEndPoint == null)
						{
							// A client that has already reset its connection has no end point left;
							// it is closed and the loop goes on.
							m_log.Debug("Server: Client reset its connection before it was accepted.");
							socket.Close();
							continue;
						}
						ServerClientHandler ch = new ServerClientHandler(m_licFileManager, clientIPEndPoint);

						ch.OnSocketClosed += Client_OnSocketClosed;

						// Raised before the handler starts, so that the subscribers' handlers are in
						// place before the client can speak.
						OnNewClient?.Invoke(ch, socket);

						// The socket is listed before the handler starts, so that a client which
						// closes straight after the welcome is removed by its close event.
						lock (m_clientsLock)
						{
							m_clients.Add(socket);
						}

						try
						{
							ch.Start(socket);
							ch.SendString(WelcomeMessage);
						}
						catch (Exception ex)
						{
							// A client that fails during start or welcome is closed and taken off
							// the list again, so it does not count towards the cap.
							m_log.Debug("Server: Error while accepting client", ex);
							ch.Close();
							lock (m_clientsLock)
							{
								m_clients.Remove(socket);
							}
							continue;
						}

						// The socket may already be closed by its handler here, so the end point read
						// before the start is logged.
						m_log.Info("Server: Client accepted, IP: " + clientIPEndPoint);
					}
				}
			}
			catch (SocketException sx)
			{
				m_log.Debug("LicenceServerHandler, Serverthread, SocketException");
				m_log.Debug(sx);
			}
			catch (ThreadAbortException tx)
			{
				m_log.Debug("LicenceServerHandler, Serverthread, ThreadAbortException");
				m_log.Debug(tx);
			}
			catch (Exception ex)
			{
				m_log.Error("LicenceServerHandler, Serverthread, Exception");
				m_log.Error(ex);
			}
			finally
			{
				// Stop runs only if still Active, so a thread ending on an error also releases the
				// port, and a second Stop after StopServer is avoided.
				if (Active)
				{
					Stop();
				}

				m_log.Debug("ServerThread finally");
			}

			m_log.Debug("ServerThread end");
		}

		/// <summary>
		/// Starts the server if it is not already started
		/// </summary>
		/// <returns>1 = success, 0 = already started</returns>
		public int StartServer()
		{
			// Returns 1 when it started the listener and threads, and 0 when the listener was
			// already active.
			int returnVal = 0;
			if (!Active)
			{
				Start();
				m_serverThread = new Thread(ServerThread) { Name = "TCP Listener Thread", IsBackground = true };
				m_cleanClientsThread = new Thread(CleanDisconnectedClientsThread) { Name = "CleanDisconnectedClientsThread", IsBackground = true };
				m_removeIdleConnectionsThread = new Thread(RemoveIdleConnectionsThread) { Name = "RemoveIdleConnectionsThread", IsBackground = true };

				m_serverThread.Start();
				m_cleanClientsThread.Start();
				m_removeIdleConnectionsThread.Start();

				returnVal = 1;
			}
			return returnVal;
		}

		public void StopServer()
		{
			if (Active)
			{
				Stop();
				// The short pause gives the accept thread time to leave AcceptSocket after Stop
				// before the client sockets are closed.
				Thread.Sleep(200);
			}

			lock (m_clientsLock)
			{
				for (int i = m_clients.Count - 1; i >= 0; i--)
				{
					Socket client = m_clients[i];
					if (client.Connected)
					{
						try
						{
							client.Shutdown(SocketShutdown.Both);
						}
						catch (SocketException sx)
						{
							// A peer that has already reset the connection is ignored. Any other
							// shutdown error leaves the lock and aborts the stop before the
							// threads are ended.
							if (sx.SocketErrorCode != SocketError.ConnectionReset)
								throw;
						}

						client.Close();
					}
				}
			}

			if (m_serverThread != null)
			{
				// Abort then Join with a five-second limit. If a thread does not finish in time,
				// the reference is still cleared.
				m_serverThread.Abort();
				m_serverThread.Join(5000);
			}

			m_serverThread = null;

			if (m_removeIdleConnectionsThread != null)
			{
				m_removeIdleConnectionsThread.Abort();
				m_removeIdleConnectionsThread.Join(5000);
			}

			m_removeIdleConnectionsThread = null;

			if (m_cleanClientsThread != null)
			{
				m_cleanClientsThread.Abort();
				m_cleanClientsThread.Join(5000);
			}

			m_cleanClientsThread = null;

			// The list is cleared last, after the sweep threads have ended, so none of them can
			// act on sockets that are being cleared.
			lock (m_clientsLock)
			{
				m_clients.Clear();
			}
		}

		/// <summary>
		/// The socket's remote endpoint, or null once the peer has reset the connection: Connected
		/// may still be true then, but RemoteEndPoint throws.
		/// </summary>
		private static IPEndPoint GetRemoteEndPoint(Socket socket)
		{
			try
			{
				return (IPEndPoint)socket.RemoteEndPoint;
			}
			catch (SocketException)
			{
				return null;
			}
		}

		/// <summary>
		/// Raised by the client handler when its socket closes. The socket is removed from the list
		/// before the handler is disposed.
		/// </summary>
		private void Client_OnSocketClosed(ClientHandler clientHandler, Socket socket, IPEndPoint ep)
		{
			RemoveClient(socket, ServerClientDisconnectedReasons.CommunicationDiscontinuation);
			clientHandler?.Dispose();
		}

		public delegate void NewClient(ServerClientHandler ch, Socket s);

		public event NewClient OnNewClient;
	}
}
