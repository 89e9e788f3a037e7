namespace MiroRix.Core.RemoteInput;

public sealed record RemoteInputResult(bool Accepted, string Code)
{
    public static RemoteInputResult Accept() => new(true, "ACCEPTED");
    public static RemoteInputResult Reject(string code) => new(false, code);
}

/// <summary>
/// One browser control authorization. All input frames for the same session share this object so sequence
/// numbers remain monotonic across WebSocket reconnects while remaining independent between devices.
/// </summary>
public sealed class RemoteInputSession
{
    /// <summary>
    /// Guards all state so parse happens outside the lock but validation and dispatch are
    /// serialised.
    /// </summary>
    private readonly object _sync = new();
    private readonly TimeProvider _timeProvider;
    private readonly HashSet<string> _pressedKeys = new(StringComparer.Ordinal);
    private readonly HashSet<RemoteButton> _pressedButtons = new();
    private IRemoteInputSink _sink;
    private long _lastSequence;
    private bool _connected;
    private bool _ended;
    private bool _authorized;

    public RemoteInputSession(Guid sessionId, IRemoteInputSink sink, TimeProvider? timeProvider = null, bool requireAuthorization = false)
    {
        SessionId = sessionId;
        _sink = sink;
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Without required authorization the session starts authorized and only needs Connect.
        _authorized = !requireAuthorization;
    }

    public Guid SessionId { get; }
    public bool AcceptingInput
    {
        get
        {
            lock (_sync)
            {
                return _connected && _authorized && !_ended;
            }
        }
    }

    /// <summary>
    /// Has no effect after End, so an ended session can never be reopened.
    /// </summary>
    public void Authorize()
    {
        lock (_sync)
        {
            if (!_ended)
            {
                _authorized = true;
            }
        }
    }

    public void Connect()
    {
        lock (_sync)
        {
            if (!_ended)
            {
                _connected = true;
            }
        }
    }

    /// <summary>
    /// Releases everything so keys or buttons held at disconnect are not left stuck on the target.
    /// </summary>
    public void Suspend()
    {
        lock (_sync)
        {
            _connected = false;
            ReleaseAllLocked();
        }
    }

    public void End()
    {
        lock (_sync)
        {
            _connected = false;
            _ended = true;
            ReleaseAllLocked();
        }
    }

    /// <summary>
    /// Check order decides which code a caller sees; ended wins over disconnected, which wins over
    /// unauthorized.
    /// </summary>
    public RemoteInputResult Process(ReadOnlySpan<byte> message)
    {
        if (!RemoteInputProtocol.TryParse(message, out var envelope, out var error))
        {
            return RemoteInputResult.Reject(error);
        }

        lock (_sync)
        {
            if (_ended)
            {
                return RemoteInputResult.Reject("SESSION_ENDED");
            }
            if (!_connected)
            {
                return RemoteInputResult.Reject("SESSION_NOT_CONNECTED");
            }
            if (!_authorized)
            {
                return RemoteInputResult.Reject("SESSION_NOT_AUTHORIZED");
            }
            if (envelope!.SessionId != SessionId)
            {
                return RemoteInputResult.Reject("WRONG_SESSION");
            }
            // Accepts client clocks up to 2 s behind or 1 s ahead of the agent; for example, a
            // timestamp 1.5 s old passes, 2.5 s old is STALE_EVENT.
            var age = _timeProvider.GetUtcNow() - envelope.ClientTimestamp;
            if (age > TimeSpan.FromSeconds(2))
            {
                return RemoteInputResult.Reject("STALE_EVENT");
            }
            if (age < TimeSpan.FromSeconds(-1))
            {
                return RemoteInputResult.Reject("FUTURE_EVENT");
            }
            // Strictly increasing; gaps are allowed but duplicates and replays are rejected.
            if (envelope.Sequence <= _lastSequence)
            {
                return RemoteInputResult.Reject("OUT_OF_ORDER");
            }
            // A rejected chord does not advance the sequence, so the same number may be retried.
            if (RemoteInputProtocol.IsCtrlAltDelete(_pressedKeys, envelope.Input))
            {
                return RemoteInputResult.Reject("SECURE_ATTENTION_BLOCKED");
            }

            // Sequence is recorded only after the sink call returns; if the sink throws, the event
            // is not counted.
            Dispatch(envelope.Input);
            _lastSequence = envelope.Sequence;
            return RemoteInputResult.Accept();
        }
    }

    private void Dispatch(RemoteInputEvent input)
    {
        switch (input.Type)
        {
            case RemoteInputEventType.PointerMove:
                _sink.MovePointer(input.X, input.Y);
                break;
            case RemoteInputEventType.PointerButton:
                _sink.SetButton(input.Button, input.ButtonAction);
                if (input.ButtonAction == RemoteButtonAction.Down)
                {
                    _pressedButtons.Add(input.Button);
                }
                else
                {
                    _pressedButtons.Remove(input.Button);
                }
                break;
            case RemoteInputEventType.Wheel:
                _sink.Wheel(input.WheelDeltaX, input.WheelDeltaY);
                break;
            case RemoteInputEventType.Key:
                _sink.SetKey(input.KeyCode, input.KeyAction);
                if (input.KeyAction == RemoteKeyAction.Down)
                {
                    _pressedKeys.Add(input.KeyCode);
                }
                else
                {
                    _pressedKeys.Remove(input.KeyCode);
                }
                break;
            case RemoteInputEventType.ReleaseAll:
                ReleaseAllLocked();
                break;
        }
    }

    /// <summary>
    /// Must be called with _sync held; clears local tracking after the sink releases.
    /// </summary>
    private void ReleaseAllLocked()
    {
        _sink.ReleaseAll();
        _pressedKeys.Clear();
        _pressedButtons.Clear();
    }
}
