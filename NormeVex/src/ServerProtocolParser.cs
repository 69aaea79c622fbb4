/*
 * Runs the server side of a line-based licence exchange with one client. Parser collects incoming
 * bytes until LF, decodes the line as UTF-8 and lets ServerParser pick the reply and next state
 * from the current State. Parser then sends that reply, appending the key serial number or the
 * Base64 licence file for the two data steps. Each line is recorded in ClientInfo.LastProtocol
 * with its timestamps and outcome. The timer action sends a timeout message and closes the
 * connection once Timeout expires, and any exception while handling a line also closes the client.
 */
using log4net;
using System;
using System.Reflection;
using System.Text;
using TorsaNix;
using NormeVex.LicenceFile;
using static TorsaNix.ProtocolParser;

namespace NormeVex
{
    class ServerProtocolParser : ProtocolParser
    {
        private static readonly ILog m_log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Supplies the serial number and the licence data sent in the serial-number and
        /// licence-file replies.
        /// </summary>
        private readonly LicFileManager m_licFile;

        public ServerProtocolParser(ServerClientHandler licClntHnd, ServerClientDetails clientInfo, LicFileManager licFile)
            : base(licClntHnd)
        {
            ClientInfo = clientInfo;
            // Every connection starts in WaitForHello, so the first accepted line must be the
            // application hello.
            State = ParserState.WaitForHello;
            m_licFile = licFile;
        }

        public ServerClientDetails ClientInfo { get; }

        /// <summary>
        /// Parse received data bytes
        /// </summary>
        /// <param name="bIn">byte from received data stream</param>
        public override void Parser(byte bIn)
        {
            try
            {
                string returnString = string.Empty;
                // Bytes accumulate, the LF included, until a line is complete; nothing is parsed
                // before the LF arrives.
                Inqueue.Enqueue(bIn);

                if (bIn == 0x0A) // LF
                {
                    // The fault state is a placeholder that ServerParser's result replaces; if
                    // ServerParser throws, LastProtocol keeps this state and a null response.
                    ServerProtocolDetails spd = new ServerProtocolDetails(ParserState.ProtocolFaultCloseConnection, DateTime.UtcNow, Inqueue.ToArray());
                    // Stored before parsing so the record is visible even when parsing fails.
                    ClientInfo.LastProtocol = spd;
                    // Decoding the whole line at once keeps multi-byte UTF-8 characters from being
                    // split across bytes.
                    spd.RawReceivedProtocolString = Encoding.UTF8.GetString(spd.RawReceivedProtocolBytes);
                    spd.ServerParserState = ServerParser(spd.RawReceivedProtocolString, out returnString);
                    spd.ServerResponseString = returnString;
                    Inqueue.Clear();
                    HandleReceivedProtocol(spd.RawReceivedProtocolString);

                    // WaitForHello and states absent from this switch, such as
                    // EndProtocolResponding, send nothing; this is how the empty reply to a 299
                    // close stays unsent.
                    switch (spd.ServerParserState)
                    {
                        case ParserState.OkMesssageWaitForMore:
                            {
                                Client.SendString(returnString);
                                break;
                            }
                        case ParserState.ReceivedHello:
                            {
                                Client.SendString(returnString);
                                break;
                            }
                        case ParserState.ResponseSerialNumber:
                            {
                                // returnString holds only the SRV_102_SERNR prefix here;
                                // SendKeySerialNumber appends the serial number before sending.
                                SendKeySerialNumber(returnString);
                                break;
                            }
                        case ParserState.ResponseLicenceFile:
                            {
                                // returnString holds only the SRV_103_DATA prefix; SendLicenceFile
                                // appends the Base64 licence file.
                                SendLicenceFile(returnString);
                                break;
                            }
                        case ParserState.ResponseInsertCoin:
                            {
                                Client.SendString(returnString);
                                break;
                            }
                        case ParserState.CloseConnection:
                            {
                                Client.SendString(returnString);
                                break;
                            }
                        case ParserState.ProtocolFaultCloseConnection:
                            {
                                Client.SendString(returnString);
                                break;
                            }
                        case ParserState.WaitForHello:
                            {
                                break;
                            }
                    }
                    // Left null when a send throws, because the catch path skips this assignment.
                    spd.ProtocolSendCompletedTimestampUtc = DateTime.UtcNow;
                }
            }
            catch (Exception x)
            {
                m_log.Fatal("Exception: " + ToString() + ".ParseClientAnswer " + x.Message);
                m_log.Fatal(x);
                Client.Close();
            }
        }

        protected override void SecondTimerAction()
        {
            // The client is closed whether or not the timeout message could be sent; an
            // IOException from the send is swallowed so the close still runs.
            if (Timeout.Expired(120))
            {
                try
                {
                    // Only send timeout protocol if client is still connected to prevent exceptions
                    if (Client.Connected)
                        Client.SendString(SRV_302_TIMEOUT + " " + DateTime.UtcNow.ToString());
                }
                catch (System.IO.IOException)
                { }
                Client.Close();
            }
        }

        /// <summary>
        /// Send serial number
        /// </summary>
        /// <param name="preString">protocol prefix</param>
        private void SendKeySerialNumber(string preString)
        {
            StringBuilder stb = new StringBuilder(preString);
            // Leading zeros and spaces in any mix are stripped, so a stored serial of "000123"
            // goes out as "123", and an all-zero serial becomes empty.
            stb.Append(m_licFile.SerialNumber.TrimStart('0', ' '));
            stb.Append("\r\n");
            Client.SendString(stb.ToString());
        }

        /// <summary>
        /// Send licence file
        /// </summary>
        /// <param name="preString">protocol prefix</param>
        private void SendLicenceFile(string preString)
        {
            StringBuilder stb = new StringBuilder(preString);
            // No CRLF is appended here, unlike the serial-number reply.
            stb.Append(m_licFile.GetLicenceFileBase64());
            Client.SendString(stb.ToString());
        }

        /// <summary>
        /// Server protocol parser
        /// </summary>
        /// <param name="receivedProtocolString">received protocol</param>
        /// <param name="returnProtocol">response protocol</param>
        /// <returns>new parser state</returns>
        private ParserState ServerParser(string receivedProtocolString, out string returnProtocol)
        {
            // retValue starts as the current State, so a line that sets no other value returns the
            // state unchanged.
            ParserState retValue = State;
            ParserState newState = ParserState.OkMesssageWaitForMore;
            string tx = string.Empty;
            string command;
            string v;

            // ReadLine splits on CR, LF or CRLF and drops the terminator, so "...\r\n" yields one
            // line; if several lines come out, each overwrites tx and only the last one's reply
            // and state are returned.
            System.IO.StringReader sReader = new System.IO.StringReader(receivedProtocolString);
            while ((command = sReader.ReadLine()) != null)
            {
                m_log.Debug($"Server / Parsing received protocol line '{command}'.");
                // The upper-cased copy is used for the prefix tests below, while the 299 check and
                // the client name use the original text.
                v = command.ToUpper();
                if (0 < command.Length)
                {
                    // 299:OK CLOSING CONNECTION
                    if (CLT_299_OK_CLOSING_CONNECTION.Equals(command))
                    {
                        // Closes at once and returns WaitForHello with an empty reply, which
                        // Parser's switch sends nothing for; State itself is not changed.
                        Client.Close();
                        returnProtocol = string.Empty;
                        return ParserState.WaitForHello;
                    }

                    string acceptString;
                    // Each state names the client prefix it accepts, the state to move to and the
                    // reply prefix; e.g. in ReceivedHello a line starting with CLT_201_REQ_LIC
                    // moves to ResponseSerialNumber and replies SRV_102_SERNR, to which Parser
                    // appends the serial number.
                    switch (State)
                    {
                        case ParserState.WaitForHello:
                            acceptString = CLT_200_APPNAME;
                            newState = ParserState.ReceivedHello;
                            tx = string.Empty;
                            break;
                        case ParserState.ReceivedHello:
                            acceptString = CLT_201_REQ_LIC;
                            newState = ParserState.ResponseSerialNumber;
                            tx = SRV_102_SERNR;
                            break;
                        case ParserState.ResponseSerialNumber:
                            acceptString = CLT_202_SERNR_OK;
                            newState = ParserState.ResponseLicenceFile;
                            tx = SRV_103_DATA;
                            break;
                        case ParserState.ResponseLicenceFile:
                            acceptString = CLT_203_DATA_OK;
                            newState = ParserState.ResponseInsertCoin;
                            tx = SRV_104_OK;
                            break;
                        case ParserState.ResponseInsertCoin:
                            // No prefix is expected here, so the line goes to the empty-accept
                            // branch below and State stays ResponseInsertCoin.
                            acceptString = string.Empty;
                            newState = ParserState.EndProtocolResponding;
                            tx = string.Empty;
                            break;
                        case ParserState.EndProtocolResponding:
                            acceptString = CLT_205_INSERT_COIN;
                            newState = ParserState.CloseConnection;
                            tx = SRV_104_OK;
                            break;
                        default:
                            {
                                // Any other state, CloseConnection included, also takes the
                                // empty-accept branch.
                                acceptString = string.Empty;
                                break;
                            }
                    }

                    if (0 < acceptString.Length)
                    {
                        // IndexOf(...) == 0 is a prefix test, so text after the expected command
                        // is allowed.
                        if (v.IndexOf(acceptString) == 0)
                        {
                            if (State == ParserState.WaitForHello)
                            {
                                StringBuilder stb = new StringBuilder();
                                if (CLT_200_APPNAME.Length < command.Length)
                                {
                                    // Text after the hello prefix is taken as the client name and
                                    // checked by ClientBouncer.TryEnter.
                                    ClientBouncerEnterResult ck = ClientBouncer.TryEnter(command.Substring(CLT_200_APPNAME.Length));
                                    if (ck.Succuess == true)
                                    {
                                        string clientName = command.Substring(CLT_200_APPNAME.Length);
                                        // The reply is SRV_101_HELLO followed by the client name;
                                        // the login event gets the client details and the bouncer
                                        // result.
                                        stb.Append(SRV_101_HELLO);
                                        stb.Append(clientName);
                                        ServerClientHandler tcpSrvClnt = (ServerClientHandler)Client;
                                        tcpSrvClnt.ClientDetails.ClientSoftwareLabel = clientName;
                                        tcpSrvClnt.Call_ClientLogin(new OnClientLoginEventArgs(tcpSrvClnt.ClientDetails, ck));
                                    }
                                    else
                                    {
                                        // A refused client gets SRV_303_NO_LICENCE as the reply
                                        // text.
                                        stb.Append(SRV_303_NO_LICENCE);
                                        retValue = ParserState.WaitForHello;
                                        Client.SendString(tx);
                                    }
                                }
                                else
                                {
                                    // A hello with nothing after the prefix is labelled STRANGER
                                    // and the reply is that word alone, without SRV_101_HELLO; the
                                    // login event gets a default ClientBouncerEnterResult.
                                    string stranger = "STRANGER";
                                    stb.Append(stranger);
                                    ServerClientHandler tcpSrvClnt = (ServerClientHandler)Client;
                                    tcpSrvClnt.ClientDetails.ClientSoftwareLabel = stranger;
                                    tcpSrvClnt.Call_ClientLogin(new OnClientLoginEventArgs(tcpSrvClnt.ClientDetails, new ClientBouncerEnterResult()));
                                }
                                // Replaces the empty hello reply set by the WaitForHello case.
                                tx = stb.ToString();
                            }
                            // Only an accepted line advances State here; State and the returned
                            // value move together.
                            State = retValue = newState;
                        }
                        else
                        {
                            // Error message
                            retValue = ParserState.ProtocolFaultCloseConnection;
                            // State is left as it was, so the next line is checked against the
                            // same expected prefix; Parser sends SRV_301_ERROR for
                            // ProtocolFaultCloseConnection.
                            tx = SRV_301_ERROR;
                        }
                    }
                    else
                    {
                        tx = SRV_104_OK;
                        // In CloseConnection a line starting with CLT_205_INSERT_COIN keeps
                        // CloseConnection, and any other line also returns CloseConnection because
                        // retValue started as State; both reply SRV_104_OK.
                        if (State == ParserState.CloseConnection)
                        {
                            if (v.StartsWith(CLT_205_INSERT_COIN))
                            {
                                newState = ParserState.CloseConnection;
                                State = retValue = ParserState.CloseConnection;
                            }
                        }
                        else
                        {
                            // Outside CloseConnection the line is acknowledged with SRV_104_OK and
                            // OkMesssageWaitForMore, and State is left as it was.
                            retValue = ParserState.OkMesssageWaitForMore;
                            tx = SRV_104_OK;
                        }
                    }
                }
                else
                {
                    // Blank lines are acknowledged the same way and do not change State.
                    retValue = ParserState.OkMesssageWaitForMore;
                    tx = SRV_104_OK;
                }
            }

            m_log.Debug($"Server / Parser response is '{tx}'");
            returnProtocol = tx;

            return retValue;
        }
    }
}
