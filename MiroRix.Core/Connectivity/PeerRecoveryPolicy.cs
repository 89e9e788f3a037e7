namespace MiroRix.Core.Connectivity;

/// <summary>
/// Classifies browser ICE states for a live peer connection.
/// CLOSED is terminal; FAILED and DISCONNECTED stop the peer only once the grace period has elapsed.
/// </summary>
public static class PeerRecoveryPolicy
{
    public static bool ShouldStop(string state, TimeSpan disconnectedFor, TimeSpan grace) =>
        state switch
        {
            "FAILED" or "DISCONNECTED" => grace <= TimeSpan.Zero || disconnectedFor >= grace,
            "CLOSED" => true,
            _ => false
        };
}
