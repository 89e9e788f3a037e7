using System.Buffers.Binary;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace MiroRix.Infrastructure.Ipc;

/// <summary>
/// One request to the agent service. Payload carries operation data such as a signaling envelope.
/// </summary>
public sealed record SessionRpcRequest(string Operation, Guid? SessionId, JsonNode? Payload);

/// <summary>
/// Status is HTTP-like; Json is the reply body, {"data": ...} on success.
/// </summary>
public sealed record SessionRpcReply(int Status, string Json);

/// <summary>
/// The local named pipe between the desktop helper and the agent service. A message is a 4-byte
/// little-endian length followed by that many bytes of UTF-8 JSON.
/// </summary>
public static class SessionPipe
{
    public const int MaximumMessageBytes = 1024 * 1024;
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(5);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Connects within a bounded wait, then checks the pipe's owner, so that another process that
    /// created a pipe of the same name first cannot pose as the service.
    /// </summary>
    public static async Task<NamedPipeClientStream> ConnectAsync(string pipeName, SecurityIdentifier owner, CancellationToken cancellationToken)
    {
        var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            // Throws TimeoutException when no server accepts within the wait.
            await pipe.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
            var actual = pipe.GetAccessControl().GetOwner(typeof(SecurityIdentifier));
            if (actual is null || !actual.Equals(owner))
                throw new UnauthorizedAccessException("Session pipe is not owned by the expected account.");
            return pipe;
        }
        catch
        {
            await pipe.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public static async Task WriteAsync<T>(Stream stream, T message, CancellationToken cancellationToken)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message, JsonOptions);
        if (json.Length > MaximumMessageBytes)
            throw new InvalidDataException("Session message is too large.");
        // Length and body go out in one write, so the reader never sees a lone prefix.
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32LittleEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        await stream.WriteAsync(frame, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<T> ReadAsync<T>(Stream stream, CancellationToken cancellationToken)
    {
        var prefix = new byte[4];
        // ReadExactlyAsync throws EndOfStreamException when the stream ends inside a message.
        await stream.ReadExactlyAsync(prefix, cancellationToken).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(prefix);
        if (length is <= 0 or > MaximumMessageBytes)
            throw new InvalidDataException("Session message length is invalid.");
        var body = new byte[length];
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return JsonSerializer.Deserialize<T>(body, JsonOptions) ?? throw new InvalidDataException("Session message is empty.");
    }
}
