namespace MiroRix.Core.Media;

/// <summary>
/// Holds at most one captured frame between capture and encoding, so frames cannot accumulate.
/// </summary>
public sealed class LatestFrameBuffer : IDisposable
{
    private readonly object _gate = new();
    private readonly SemaphoreSlim _available = new(0, 1);
    private readonly SemaphoreSlim _spaceAvailable = new(1, 1);
    private CapturedFrame? _pending;
    private Exception? _completionError;
    private bool _completed;
    private bool _disposed;

    /// <summary>
    /// Waits for encoder space before publishing; the frame's surface is released if it cannot be published.
    /// </summary>
    public async ValueTask<bool> PublishAsync(CapturedFrame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            // A single space permit means a publisher blocks until the reader has taken the
            // previous frame.
            await _spaceAvailable.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // On cancellation or failure the frame is never stored, so its surface is released
            // here before rethrowing.
            DisposeSurface(frame);
            throw;
        }

        lock (_gate)
        {
            if (_disposed || _completed)
            {
                // The permit goes back so later publishers also reach this check and return false
                // instead of blocking.
                _spaceAvailable.Release();
                DisposeSurface(frame);
                return false;
            }

            _pending = frame;
            _available.Release();
            return true;
        }
    }

    public async ValueTask<CapturedFrame?> ReadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            await _available.WaitAsync(cancellationToken).ConfigureAwait(false);
            lock (_gate)
            {
                // A wakeup after Dispose surfaces as ObjectDisposedException.
                ObjectDisposedException.ThrowIf(_disposed, this);
                if (_pending is { } frame)
                {
                    _pending = null;
                    // Returning the space permit only after taking the frame keeps at most one
                    // frame pending.
                    _spaceAvailable.Release();
                    // Completion that arrived while the frame waited is signalled for the next read.
                    if (_completed) _available.Release();
                    return frame;
                }

                // A pending frame is always handed out before completion is reported.
                if (_completed)
                {
                    if (_completionError is not null)
                    {
                        throw new InvalidOperationException(
                            "Desktop capture stopped unexpectedly.", _completionError);
                    }

                    return null;
                }
            }
        }
    }

    public void Complete(Exception? error = null)
    {
        lock (_gate)
        {
            if (_completed || _disposed) return;
            _completed = true;
            _completionError = error;
            // Wakes a waiting reader only when no frame signal is outstanding, since the semaphore
            // cannot exceed one; a pending frame's reader passes the signal on after taking it.
            if (_pending is null && _available.CurrentCount == 0) _available.Release();
        }
    }

    public void Dispose()
    {
        CapturedFrame? pending;
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            pending = _pending;
            _pending = null;
        }

        // The pending frame is taken under the lock and released outside it.
        if (pending is not null) DisposeSurface(pending);
        _available.Dispose();
        _spaceAvailable.Dispose();
    }

    private static void DisposeSurface(CapturedFrame frame)
    {
        // Surfaces that are not IDisposable are left as they are.
        if (frame.NativeSurface is IDisposable disposable) disposable.Dispose();
    }
}
