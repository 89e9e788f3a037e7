/*
 * Lists the states a mock remote session can be in.
 */
namespace MiroRix.Core.RemoteSessions;

public enum MockRemoteSessionState
{
    Pending,
    Connecting,
    Connected,
    Rejected,
    Disconnected,
    Failed
}
