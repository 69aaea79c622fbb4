/*
 * Wraps one accepted TCP client connection. Start keeps the socket and its NetworkStream in a
 * StreamState, starts a one-second timer that drives the parser, and begins an asynchronous read
 * loop. Each completed read passes every received byte to the ProtocolParser in order and then
 * starts the next read. A zero-length read or an exception resets the parser and raises
 * OnSocketClosed, at most once per instance. SendString sends ASCII lines ending in a line feed.
 * ProtocolParser is the abstract base for the byte-driven state machines that a ClientHandler
 * subclass assigns to Parser.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;

namespace TorsaNix
{
   public abstract class ClientHandler : IDisposable
   {
      public delegate void ProtokollReceiveString(string sReceive);
      public delegate void ProtokollSendString(string sSend);
      /// <summary>
      /// The socket argument can be null when a read failed on a disposed stream; the endpoint is
      /// the one captured in Start.
      /// </summary>
      public delegate void SocketClosed(ClientHandler clientHandler, Socket socket, IPEndPoint endPoint);

      /// <summary>
      /// wird aufgerufen, wenn von Client gelesen wird
      /// </summary>
      public event ProtokollReceiveString OnReceiveString;

      /// <summary>
      /// wird aufgerufen, wenn auf Client geschrieben wird
      /// </summary>
      public event ProtokollSendString OnSendString;

      /// <summary>
      /// Socket/Client wird geschlossen
      /// </summary>
      public event SocketClosed OnSocketClosed;

      private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
      /// <summary>
      /// One buffer serves every read; this works because only one read is outstanding, since
      /// ClientRead parses the whole chunk before ReadMe starts the next.
      /// </summary>
      private readonly byte[] m_buffer;
      private bool m_disposedValue = false;
      private DateTime? m_lastReceivedProtocolUTC = null;
      /// <summary>
      /// 0 until OnSocketClosed has fired, then 1; it is swapped atomically because read callbacks
      /// and callers of Close run on different threads.
      /// </summary>
      private int m_socketClosedRaised;
      /// <summary>
      /// Created in Start only when Parser is already set; Close and Dispose release it.
      /// </summary>
      private Timer m_secondTimer;
      private StreamState m_streamState;

      protected ClientHandler()
      {
         // Reads return at most 1100 bytes, so a larger incoming chunk arrives over several
         // callbacks.
         m_buffer = new byte[1100];
      }

      ~ClientHandler()
      {
         // The finalizer passes false, so only the disposed flag is set and the timer is left
         // alone.
         Dispose(false);
      }

      public IPEndPoint ClientEndPoint { get; private set; }

      /// <summary>
      /// gibt an ob client verbunden ist
      /// </summary>
      public bool Connected
      {
         get
         {
            bool bConn = false;
            // Before Start there is no StreamState, so this reports false instead of throwing.
            if (m_streamState != null)
            {
               bConn = m_streamState.TcpSocket.Connected;
            }
            return bConn;
         }
      }

      /// <summary>
      /// zeitpunkt des letzten empfangenen kommandos vom client
      /// </summary>
      public DateTime? LastReceivedProtocolUTC
      {
         get
         {
            return m_lastReceivedProtocolUTC;
         }
         set
         {
            m_lastReceivedProtocolUTC = value;
         }
      }

      public ProtocolParser Parser { get; protected set; }

      /// <summary>
      /// Throws NullReferenceException if read before Start.
      /// </summary>
      protected Socket ClientSocket { get { return m_streamState.TcpSocket; } }

      /// <summary>
      /// wird aufgerufen, wenn von Client gelesen wird
      /// </summary>
      /// <param name="sReceive"></param>
      public void CallDelegate_ReceiveString(string sReceive)
      {
         OnReceiveString?.Invoke(sReceive);
      }

      /// <summary>
      /// wird aufgerufen, wenn auf Client geschrieben wird
      /// </summary>
      /// <param name="sSend"></param>
      public void CallDelegate_SendString(string sSend)
      {
         OnSendString?.Invoke(sSend);
      }

      /// <summary>
      /// verbindung wird geschlossen
      /// </summary>
      public void Close()
      {
         if (Parser != null)
         {
            Parser.ResetParser();
         }

         // Stopped before the socket is closed so no further one-second ticks are scheduled for a
         // dead connection.
         if (m_secondTimer != null)
         {
            m_secondTimer.Dispose();
            m_secondTimer = null;
         }

         // Close before Start only resets the parser and stops the timer.
         if (m_streamState == null)
         {
            return;
         }

         // The event is raised only if the socket was still connected, and it receives the socket
         // after it has been closed. A socket that an earlier failure left disconnected is closed
         // without the event.
         if (m_streamState.TcpSocket.Connected)
         {
            m_streamState.TcpSocket.Shutdown(SocketShutdown.Both);
            m_streamState.NetStream.Close();
            m_streamState.TcpSocket.Close();
            // If a failed read already raised the event, this call does nothing.
            RaiseOnSocketClosed(m_streamState.TcpSocket);
         }
         else
         {
            m_streamState.NetStream.Close();
            m_streamState.TcpSocket.Close();
         }
      }

      public void Dispose()
      {
         Dispose(true);
         GC.SuppressFinalize(this);
      }

      /// <summary>
      /// Raises the socket closed event, once: a read that fails after Close raises nothing more.
      /// </summary>
      public void RaiseOnSocketClosed(Socket socket)
      {
         // Exchange returns the old value: the first caller sees 0 and invokes the event, every
         // later caller sees 1.
         if (Interlocked.Exchange(ref m_socketClosedRaised, 1) == 0)
         {
            OnSocketClosed?.Invoke(this, socket, ClientEndPoint);
         }
      }

      public void SendString(string message)
      {
         // An empty message is dropped: nothing is written and OnSendString is not raised.
         if (message.Length > 0)
         {
            // add /r/n
            if (message.Length != (message.LastIndexOf('\n') + 1))
            {
               // last char in message is not '/r/n'
               message += "\r\n";
            }
            // Encoding.ASCII turns non-ASCII characters into '?'.
            WriteData(Encoding.ASCII.GetBytes(message));
            // Raised even when WriteData skipped or failed the write.
            CallDelegate_SendString(message);
         }
      }

      /// <summary>
      /// Start
      /// </summary>
      /// <param name="clientSocket"></param>
      public virtual void Start(Socket clientSocket)
      {
         // Subclasses that override Start must set Parser before calling this, or no timer is
         // created.
         m_streamState = new StreamState(new NetworkStream(clientSocket), clientSocket);
         // Captured now so OnSocketClosed can still report the endpoint after the socket is
         // closed.
         ClientEndPoint = (IPEndPoint)clientSocket.RemoteEndPoint;

         if (Parser != null)
         {
            // Due time 0 runs the first tick at once, then every 1000 ms on a thread-pool thread,
            // possibly alongside a read callback.
            m_secondTimer = new Timer(
               state => { Parser.HandleSecondTimer(); },
               null,
               0,
               1000);
         }

         ReadMe();
      }

      /// <summary>
      /// Writes data to the socket.
      /// </summary>
      public void WriteData(byte[] bData)
      {
         try
         {
            // Any exception, including the NullReferenceException before Start or
            // ObjectDisposedException after Close, is caught here, so the write just does not
            // happen.
            if (m_streamState.TcpSocket.Connected)
            {
               m_streamState.NetStream.Write(
                  bData,
                  0,
                  bData.Length);
            }
         }
         catch (Exception)
         {
            // Verlust der Socketverbindung
         }
      }

      protected virtual void Dispose(bool disposing)
      {
         // A second call does nothing. Only the timer is released; the socket and stream are
         // closed only by Close.
         if ( ! m_disposedValue)
         {
            if (disposing)
            {
               m_secondTimer?.Dispose();
            }
            m_disposedValue = true;
         }
      }

      private void ClientRead(IAsyncResult ar)
      {
         try
         {
            var netStream = ((StreamState)ar.AsyncState).NetStream;
            var i = 0;
            if (netStream.CanRead)
            {
               // EndRead returns the number of bytes read, or 0 when the remote side has closed
               // the connection.
               i = netStream.EndRead(ar);
            }

            if (0 < i)
            {
               // With no Parser the bytes are read and discarded.
               for (var x = 0; x < i; x++)
               {
                  if (Parser != null)
                  {
                     Parser.Parser(m_buffer[x]);
                  }
               }

               if (netStream.CanRead)
               {
                  ReadMe();
               }
            }
            else
            {
               // Zero bytes means the peer closed; the event receives the socket, which is not
               // closed here.
               Parser?.ResetParser();
               RaiseOnSocketClosed(m_streamState.TcpSocket);
            }
         }
         catch (System.IO.IOException ioe)
         {
            Parser?.ResetParser();
            // An IOException wrapping ObjectDisposedException raises the event with a null socket.
            if (ioe.InnerException != null && ioe.InnerException.GetType().Equals(typeof(ObjectDisposedException)))
            {
               RaiseOnSocketClosed(null);
            }
            else
            {
               RaiseOnSocketClosed(m_streamState.TcpSocket);
            }
            m_log.Debug(ioe);
            // RemoteEndPoint can throw once the socket is closed, hence the inner try.
            try
            {
               m_log.Debug("Verbindungsende, IP: " + m_streamState.TcpSocket.RemoteEndPoint.ToString());
            }
            catch
            {
               m_log.Error("Verbindungsende, IP: ?");
            }
         }
         catch (ObjectDisposedException ode)
         {
            Parser?.ResetParser();
            m_log.Error(ode);
            RaiseOnSocketClosed(m_streamState.TcpSocket);
         }
         catch (Exception ex)
         {
            Parser?.ResetParser();
            m_log.Error(ex);
            RaiseOnSocketClosed(m_streamState.TcpSocket);
         }
      }

      private void ReadMe()
      {
         // The StreamState travels as the async state so ClientRead can reach the stream. If
         // BeginRead throws when ClientRead calls this, ClientRead's catch blocks handle it. If it
         // throws during Start, the exception reaches the caller of Start.
         m_streamState.NetStream.BeginRead(
            m_buffer,
            0,
            m_buffer.Length,
            ClientRead,
            m_streamState);
      }
   }

   /// <summary>
   /// ClientHandler feeds Parser one byte at a time, calls HandleSecondTimer once per second, and
   /// calls ResetParser on close and on read failure.
   /// </summary>
   public abstract class ProtocolParser
   {
      public const string CLT_200_APPNAME = "200:";
      /*postion-begin client msg*/
      public const string CLT_201_REQ_LIC = "201:REQUEST LICENCE";
      public const string CLT_202_SERNR_OK = "202:SERNR OK";
      public const string CLT_203_DATA_OK = "203:DATA OK";
      public const string CLT_204_OK = "204:OK";
      public const string CLT_205_INSERT_COIN = "205:INSERT COIN";
      public const string CLT_299_OK_CLOSING_CONNECTION = "299:OK CLOSING CONNECTION";
      public const string CLT_402_TIMEOUT = "402:TIMEOUT";
      public const string CLT_404_ERROR = "401:ERROR";
      /*position servermsg*/
      public const string SRV_100_WELCOME = "100:WELCOME";
      public const string SRV_101_HELLO = "101:HELLO ";
      public const string SRV_102_SERNR = "102:SERNR=";
      public const string SRV_103_DATA = "103:DATA=";
      public const string SRV_104_OK = "104:OK";
      public const string SRV_301_ERROR = "301:ERROR";
      public const string SRV_302_TIMEOUT = "302:TIMEOUT";
      public const string SRV_303_NO_LICENCE = "303:NO LICENCE LEFT";
      /*300:-399:*/
      public const string SRV_399_CONNECTION_CLOSED = "399:CONNECTION CLOSED";

      public enum ParserState
      {
         idle,

         wait200,
         rec200,
         rec201,
         rec202,
         rec203,
         rec205,
         wait205,
         send205,

         wait100,
         rec100,
         rec101,
         rec102,
         rec103,
         rec104,
         rec301,
         rec302,
         rec303,
         invalid,

         WaitForHello,
         ReceivedHello,
         OkMesssageWaitForMore,
         ResponseSerialNumber,
         ResponseLicenceFile,
         ResponseInsertCoin,
         EndProtocolResponding,
         CloseConnection,
         ProtocolFaultCloseConnection
      }

      public abstract void Parser(byte bIn);

      /// <summary>
      /// CallBack von Timer
      /// </summary>
      protected abstract void SecondTimerAction();
      protected Queue<byte> Inqueue { get; } = new Queue<byte>();
      /// <summary>
      /// A new parser starts in wait100. ResetParser sets idle, and this base class never moves the
      /// state on from there.
      /// </summary>
      protected ParserState State { get; set; } = ParserState.wait100;
      protected WuLiTools.TimeOut Timeout { get; } = new WuLiTools.TimeOut();

      public ProtocolParser(ClientHandler licClntHnd)
      {
         // The handler reaches this parser only through its Parser property, which the handler
         // subclass must assign.
         Client = licClntHnd;
      }

      protected ClientHandler Client { get; set; } = null;

      public void HandleSecondTimer()
      {
         // An exception escaping a thread-pool timer callback would be unhandled and end the
         // process, so it is logged here instead.
         try
         {
            SecondTimerAction();
         }
         catch (Exception ex)
         {
            m_log.Error(ex);
         }
      }

      /// <summary>
      /// Only the state changes; Inqueue and Timeout keep their contents.
      /// </summary>
      public void ResetParser()
      {
         State = ParserState.idle;
      }
      /// <summary>
      /// Stamps the handler with the current UTC time and triggers Timeout.
      /// </summary>
      protected void HandleReceivedProtocol(string strMsg)
      {
         Client.LastReceivedProtocolUTC = DateTime.UtcNow;
         Timeout.Trigger();
      }

      private static readonly log4net.ILog m_log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
   }
}
