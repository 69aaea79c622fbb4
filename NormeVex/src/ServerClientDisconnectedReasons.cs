/*
 * Why a server client was disconnected; NotDisconnected is the default value.
 */
namespace NormeVex
{
    public enum ServerClientDisconnectedReasons
    {
        NotDisconnected,
        CommunicationDiscontinuation,
        SocketSignalsNotConnected,
        LastRequestProtocolExceedsIdleTimeout
    }
}
