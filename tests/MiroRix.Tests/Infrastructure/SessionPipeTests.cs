using System.Text.Json.Nodes;
using MiroRix.Infrastructure.Ipc;

namespace MiroRix.Tests.Infrastructure;

public sealed class SessionPipeTests
{
    [Fact]
    public async Task MessagesAreLengthPrefixedCamelCaseJson()
    {
        using var stream = new MemoryStream();
        await SessionPipe.WriteAsync(stream, new SessionRpcRequest("probe", null, null), CancellationToken.None);
        // Names are camelCase, and null members are written rather than omitted.
        var expected = "{\"operation\":\"probe\",\"sessionId\":null,\"payload\":null}"u8.ToArray();
        // The prefix is a 4-byte Int32 in host byte order and excludes itself.
        Assert.Equal(BitConverter.GetBytes(expected.Length), stream.ToArray()[..4]);
        Assert.Equal(expected, stream.ToArray()[4..]);

        var id = Guid.NewGuid();
        await SessionPipe.WriteAsync(stream, new SessionRpcRequest("signal.send", id, new JsonObject { ["type"] = "offer" }), CancellationToken.None);
        await SessionPipe.WriteAsync(stream, new SessionRpcReply(200, "{\"data\":{\"status\":\"ready\"}}"), CancellationToken.None);
        // Three frames sit back to back, so each read must consume exactly one frame.
        stream.Position = 0;
        Assert.Equal("probe", (await SessionPipe.ReadAsync<SessionRpcRequest>(stream, CancellationToken.None)).Operation);
        var request = await SessionPipe.ReadAsync<SessionRpcRequest>(stream, CancellationToken.None);
        Assert.Equal((id, "offer"), (request.SessionId, (string?)request.Payload!["type"]));
        // The reply body stays a raw string and is compared by record equality.
        Assert.Equal(new SessionRpcReply(200, "{\"data\":{\"status\":\"ready\"}}"),
            await SessionPipe.ReadAsync<SessionRpcReply>(stream, CancellationToken.None));
    }

    [Theory]
    [InlineData(0)]
    [InlineData(SessionPipe.MaximumMessageBytes + 1)]
    [InlineData(-1)]
    public async Task ReadRefusesAnInvalidLength(int length)
    {
        // Eight payload bytes follow, so refusal comes from the length check, not from missing
        // data.
        using var stream = new MemoryStream(BitConverter.GetBytes(length).Concat(new byte[8]).ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => SessionPipe.ReadAsync<SessionRpcReply>(stream, CancellationToken.None));
    }

    [Fact]
    public async Task ReadRefusesATruncatedMessageAndWriteAnOversizedOne()
    {
        // The prefix claims 10 bytes but only 4 follow.
        using var truncated = new MemoryStream(BitConverter.GetBytes(10).Concat("{\"st"u8.ToArray()).ToArray());
        await Assert.ThrowsAsync<EndOfStreamException>(() => SessionPipe.ReadAsync<SessionRpcReply>(truncated, CancellationToken.None));
        // Two bytes cannot form the 4-byte prefix.
        using var prefixOnly = new MemoryStream(new byte[] { 1, 0 });
        await Assert.ThrowsAsync<EndOfStreamException>(() => SessionPipe.ReadAsync<SessionRpcReply>(prefixOnly, CancellationToken.None));

        using var sink = new MemoryStream();
        // The limit applies after serialisation, so JSON wrapping pushes this over.
        var huge = new SessionRpcReply(200, new string('x', SessionPipe.MaximumMessageBytes));
        await Assert.ThrowsAsync<InvalidDataException>(() => SessionPipe.WriteAsync(sink, huge, CancellationToken.None));
        // A refused write emits nothing, not even the prefix.
        Assert.Equal(0, sink.Length);
    }
}
