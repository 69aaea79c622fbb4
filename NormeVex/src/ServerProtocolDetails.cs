/*
 * Holds the record of one received protocol line and how the server answered it: the raw bytes and
 * their decoded text, the parser state the reply was chosen from, the reply text, and when
 * receiving and sending finished.
 */
using System;
using static TorsaNix.ProtocolParser;

namespace NormeVex
{
    class ServerProtocolDetails
    {
        internal ServerProtocolDetails(ParserState initalParserState, DateTime protocolReceivedCompletedTimestampUtc, byte[] rawReceivedProtocolBytes)
        {
            ServerParserState = initalParserState;
            ProtocolReceivedCompletedTimestampUtc = protocolReceivedCompletedTimestampUtc;
            RawReceivedProtocolBytes = rawReceivedProtocolBytes;
        }

        public string ServerResponseString { get; internal set; }

        internal DateTime ProtocolReceivedCompletedTimestampUtc { get; }

        /// <summary>
        /// Stays null until the reply has been sent; Parser sets it only after its send switch
        /// completes.
        /// </summary>
        internal DateTime? ProtocolSendCompletedTimestampUtc { get; set; }

        internal byte[] RawReceivedProtocolBytes { get; }

        internal string RawReceivedProtocolString { get; set; }
        internal ParserState ServerParserState { get; set; }
    }
}
