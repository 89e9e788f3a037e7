namespace MiroRix.Core.Media;

/// <summary>
/// Lets input temporarily shorten the capture wait while coalescing requests to one pending signal.
/// </summary>
public sealed class CaptureBoostSignal : IDisposable
{
    /// <summary>
    /// Maximum count of one coalesces any number of requests into a single pending boost.
    /// </summary>
    private readonly SemaphoreSlim signal = new(0, 1);

    public void Request()
    {
        try
        {
            signal.Release();
        }
        catch (SemaphoreFullException)
        {
            // A capture is already boosted; avoid an unbounded release count.
        }
    }

    /// <summary>
    /// Returns true when a boost was requested and false when the normal interval elapsed first.
    /// </summary>
    public Task<bool> WaitAsync(TimeSpan normalInterval, CancellationToken cancellationToken) =>
        signal.WaitAsync(normalInterval, cancellationToken);

    public void Dispose() => signal.Dispose();
}
