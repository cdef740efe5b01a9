/*
 * Socket states with None at 0, including separate connecting and connected steps for a
 * connection-check socket.
 */
namespace Quavilor.ValnoRia.Notification.Connection
{
    public enum SocketStatus
    {
        None,
        ConnectionCheckSocketConnecting,
        ConnectionCheckSocketConnected,
        Connecting, 
        Connected, 
        Disconnecting,
        Disconnected,            
        Closing,
        Closed,
    }
}
