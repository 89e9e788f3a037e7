namespace MiroRix.Core.Connectivity;

/// <summary>
/// Ensures one WebRTC offer/candidate-update cycle is executed for each backend restart request.
/// This prevents signaling retries from multiplying remote ICE credentials.
/// </summary>
public sealed class IceRestartCoordinator
{
    private readonly HashSet<Guid> _handled = [];

    public bool TryBegin(Guid restartId)
    {
        // An empty id is never recorded, so a request without a real id cannot start a cycle.
        if (restartId == Guid.Empty)
        {
            return false;
        }

        // HashSet.Add returns false for a repeated id, so each restart id begins only once; ids
        // are never removed.
        return _handled.Add(restartId);
    }
}
