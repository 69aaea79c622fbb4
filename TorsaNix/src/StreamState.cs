/*
 * Holds one connection's NetworkStream and Socket together so ClientHandler can pass both as a
 * single asynchronous read state.
 */
using System.Net.Sockets;

namespace TorsaNix
{
   /// <summary>
   /// Current per-Connection-Data for StateChange-Handling
   /// </summary>
   internal class StreamState
   {
      #region Attributes

      public NetworkStream NetStream;
      public Socket TcpSocket;

      #endregion Attributes

      #region Methods

      public StreamState(NetworkStream ns, Socket s)
      {
         NetStream = ns; TcpSocket = s;
      }

      #endregion Methods
   }
}
