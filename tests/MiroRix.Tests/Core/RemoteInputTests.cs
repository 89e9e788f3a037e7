using System.Text;
using MiroRix.Core.RemoteInput;

namespace MiroRix.Tests.Core;

public sealed class RemoteInputTests
{
    private static readonly Guid SessionId = Guid.NewGuid();
    private static readonly DateTimeOffset Now = DateTimeOffset.Parse("2026-01-01T00:00:00Z");

    /// <summary>
    /// The defaults are version 1, sequence 1 and a timestamp equal to Now in Unix milliseconds.
    /// </summary>
    private static byte[] Message(string type, string payload, long sequence = 1, long? timestamp = null, Guid? session = null, int version = 1) =>
        Encoding.UTF8.GetBytes(
            $"{{\"version\":{version},\"sessionId\":\"{session ?? SessionId}\",\"sequence\":{sequence}," +
            $"\"clientTimestamp\":{timestamp ?? Now.ToUnixTimeMilliseconds()},\"type\":\"{type}\",\"payload\":{payload}}}");

    [Fact]
    public void ProtocolParsesEveryEventKind()
    {
        // Coordinates are normalized with 1 allowed, while 1.5 is rejected further down.
        Assert.True(RemoteInputProtocol.TryParse(Message("pointer_move", "{\"x\":0.25,\"y\":1}"), out var move, out _));
        Assert.Equal(new RemoteInputEvent(RemoteInputEventType.PointerMove, 0.25, 1), move!.Input);
        Assert.Equal(SessionId, move.SessionId);
        Assert.Equal(Now, move.ClientTimestamp);

        Assert.True(RemoteInputProtocol.TryParse(Message("pointer_button", "{\"button\":\"right\",\"action\":\"down\"}"), out var button, out _));
        Assert.Equal((RemoteButton.Right, RemoteButtonAction.Down), (button!.Input.Button, button.Input.ButtonAction));
        // Wheel deltas of ±1200 are at the limit, and 1201 is rejected.
        Assert.True(RemoteInputProtocol.TryParse(Message("wheel", "{\"deltaX\":-1200,\"deltaY\":120}"), out var wheel, out _));
        Assert.Equal((-1200, 120), (wheel!.Input.WheelDeltaX, wheel.Input.WheelDeltaY));
        Assert.True(RemoteInputProtocol.TryParse(Message("key", "{\"code\":\"F12\",\"action\":\"up\"}"), out var key, out _));
        Assert.Equal(("F12", RemoteKeyAction.Up), (key!.Input.KeyCode, key.Input.KeyAction));
        Assert.True(RemoteInputProtocol.TryParse(Message("release_all", "{}"), out var release, out _));
        Assert.Equal(RemoteInputEventType.ReleaseAll, release!.Input.Type);
    }

    [Theory]
    [InlineData("pointer_move", "{\"x\":1.5,\"y\":0}", "INVALID_COORDINATES")]
    [InlineData("pointer_button", "{\"button\":\"middle\",\"action\":\"down\"}", "INVALID_BUTTON")]
    [InlineData("wheel", "{\"deltaX\":0,\"deltaY\":1201}", "INVALID_WHEEL_DELTA")]
    [InlineData("key", "{\"code\":\"MetaLeft\",\"action\":\"down\"}", "INVALID_KEY")]
    [InlineData("clipboard", "{}", "UNSUPPORTED_EVENT")]
    [InlineData("key", "[]", "INVALID_EVENT")]
    public void ProtocolRejectsBadEvents(string type, string payload, string code)
    {
        Assert.False(RemoteInputProtocol.TryParse(Message(type, payload), out var envelope, out var error));
        Assert.Null(envelope);
        Assert.Equal(code, error);
    }

    [Fact]
    public void ProtocolRejectsBadEnvelopes()
    {
        static string Error(byte[] message)
        {
            RemoteInputProtocol.TryParse(message, out _, out var error);
            return error;
        }

        Assert.Equal("EMPTY_MESSAGE", Error([]));
        Assert.Equal("MESSAGE_TOO_LARGE", Error(new byte[RemoteInputProtocol.MaximumMessageBytes + 1]));
        Assert.Equal("INVALID_MESSAGE", Error("{\"version\":1,}"u8.ToArray()));
        Assert.Equal("UNSUPPORTED_VERSION", Error(Message("release_all", "{}", version: 2)));
        // A malformed session id is reported before any of the missing later fields.
        Assert.Equal("INVALID_SESSION_ID", Error(Encoding.UTF8.GetBytes("{\"version\":1,\"sessionId\":\"x\"}")));
        Assert.Equal("INVALID_SEQUENCE", Error(Message("release_all", "{}", sequence: 0)));
        // long.MaxValue milliseconds cannot become a DateTimeOffset.
        Assert.Equal("INVALID_TIMESTAMP", Error(Message("release_all", "{}", timestamp: long.MaxValue)));
    }

    [Fact]
    public void SessionDispatchesAuthorizedInputInOrder()
    {
        var sink = new RecordingSink();
        // With authorization required, a connected session still refuses input until Authorize.
        var session = new RemoteInputSession(SessionId, sink, new ManualClock(Now), requireAuthorization: true);
        session.Connect();
        Assert.Equal("SESSION_NOT_AUTHORIZED", session.Process(Message("pointer_move", "{\"x\":0.5,\"y\":0.5}")).Code);
        session.Authorize();
        Assert.True(session.AcceptingInput);

        Assert.True(session.Process(Message("pointer_move", "{\"x\":0.5,\"y\":0.5}", 1)).Accepted);
        Assert.True(session.Process(Message("pointer_button", "{\"button\":\"left\",\"action\":\"down\"}", 2)).Accepted);
        // Sequence numbers may skip (2 to 5). They only have to increase, so repeating 6 fails
        // below.
        Assert.True(session.Process(Message("key", "{\"code\":\"KeyA\",\"action\":\"down\"}", 5)).Accepted);
        Assert.True(session.Process(Message("wheel", "{\"deltaX\":0,\"deltaY\":-120}", 6)).Accepted);
        Assert.Equal(new[] { "move 0.5,0.5", "button Left Down", "key KeyA Down", "wheel 0,-120" }, sink.Calls);

        Assert.Equal("OUT_OF_ORDER", session.Process(Message("release_all", "{}", 6)).Code);
        Assert.Equal("WRONG_SESSION", session.Process(Message("release_all", "{}", 7, session: Guid.NewGuid())).Code);
        // The clock is fixed at Now, so 3 s old counts as stale and 2 s ahead counts as future.
        Assert.Equal("STALE_EVENT", session.Process(Message("release_all", "{}", 7, Now.AddSeconds(-3).ToUnixTimeMilliseconds())).Code);
        Assert.Equal("FUTURE_EVENT", session.Process(Message("release_all", "{}", 7, Now.AddSeconds(2).ToUnixTimeMilliseconds())).Code);
        // Each refused message above left sequence 7 unused.
        Assert.Equal("INVALID_KEY", session.Process(Message("key", "{\"code\":\"Meta\",\"action\":\"down\"}", 7)).Code);
    }

    [Fact]
    public void SessionBlocksSecureAttentionAndReleasesOnSuspendAndEnd()
    {
        var sink = new RecordingSink();
        // Authorization is not required by default, but Connect still is.
        var session = new RemoteInputSession(SessionId, sink, new ManualClock(Now));
        Assert.Equal("SESSION_NOT_CONNECTED", session.Process(Message("release_all", "{}")).Code);
        session.Connect();
        session.Process(Message("key", "{\"code\":\"ControlLeft\",\"action\":\"down\"}", 1));
        session.Process(Message("key", "{\"code\":\"AltRight\",\"action\":\"down\"}", 2));
        // Control plus Alt, from either side, plus Delete is refused.
        Assert.Equal("SECURE_ATTENTION_BLOCKED", session.Process(Message("key", "{\"code\":\"Delete\",\"action\":\"down\"}", 3)).Code);
        // The refused chord did not consume its sequence number.
        Assert.True(session.Process(Message("key", "{\"code\":\"Delete\",\"action\":\"up\"}", 3)).Accepted);

        // Suspend releases every held input and stops input until Connect.
        session.Suspend();
        Assert.Equal("release", sink.Calls[^1]);
        Assert.False(session.AcceptingInput);
        session.Connect();
        // End is final: a later Connect and Authorize do not bring the session back.
        session.End();
        session.Connect();
        session.Authorize();
        Assert.Equal("SESSION_ENDED", session.Process(Message("release_all", "{}", 4)).Code);
        Assert.False(session.AcceptingInput);
    }

    private sealed class RecordingSink : IRemoteInputSink
    {
        public List<string> Calls { get; } = [];
        public void MovePointer(double x, double y) => Calls.Add($"move {x},{y}");
        public void SetButton(RemoteButton button, RemoteButtonAction action) => Calls.Add($"button {button} {action}");
        public void Wheel(int deltaX, int deltaY) => Calls.Add($"wheel {deltaX},{deltaY}");
        public void SetKey(string code, RemoteKeyAction action) => Calls.Add($"key {code} {action}");
        public void ReleaseAll() => Calls.Add("release");
    }
}
