/*
 * Encodes captured screen frames to H.264 through a native Media Foundation module loaded at
 * runtime, returning each access unit as Annex B bytes. EncodeAsync gets BGRA pixels, reading a
 * Direct3D surface back through the module when needed. It then creates or reconfigures the native
 * encoder in EnsureEncoder, converts the pixels to NV12 and decides whether to force a key frame.
 * A pending RequestKeyFrame, a freshly created encoder, or two seconds since the last key frame
 * each force one. The encoder handle and its cached settings are plain fields; only the key-frame
 * request flag is updated atomically. DisposeAsync destroys the encoder before unloading the
 * module.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using MiroRix.Core.Media;

namespace MiroRix.Infrastructure.Media;

/// <summary>
/// Windows H.264 encoder backed by a native Media Foundation module.
/// </summary>
public sealed class MediaFoundationH264Encoder : IKeyFrameControllableEncoder
{
    private static readonly TimeSpan KeyFrameInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// The native encode result that EncodeAsync turns into an empty, non-key frame instead of
    /// throwing.
    /// </summary>
    private const int NeedMoreInput = unchecked((int)0xC00D6D72);
    private readonly Native _native;
    private readonly BgraToNv12Converter _converter = new();
    /// <summary>
    /// Opaque native encoder handle; 0 means none has been created yet or it has been destroyed.
    /// </summary>
    private nint _encoder;
    /// <summary>
    /// Settings the current native encoder was created with, bitrate in bits per second;
    /// EnsureEncoder compares each frame against them to choose between reuse and recreation.
    /// </summary>
    private int _width;
    private int _height;
    private int _fps;
    private int _bitrate;
    /// <summary>
    /// An int so it can be swapped with Interlocked; starting at 1 forces the very first frame to
    /// be a key frame.
    /// </summary>
    private int _keyFrameRequested = 1;
    private bool _disposed;
    /// <summary>
    /// Capture time of the last frame the module reported as a key frame; null after creation or
    /// recreation, which forces the next frame to be a key frame.
    /// </summary>
    private DateTimeOffset? _lastKeyFrameAt;

    public MediaFoundationH264Encoder(string nativeDirectory) => _native = new(nativeDirectory);

    public ValueTask<EncodedVideoFrame> EncodeAsync(
        CapturedFrame frame,
        StreamProfile profile,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only here; the rest runs synchronously and the result is
        // returned as an already completed ValueTask.
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A BGRA buffer is used as is; a Windows capture surface is copied into a new BGRA buffer
        // by the native module; anything else is rejected.
        var bgra = frame.NativeSurface switch
        {
            BgraFrameBuffer bgraBuffer => bgraBuffer,
            WindowsCapturedSurface surface => _native.ReadBgra(surface.Surface,
                frame.Width, frame.Height),
            _ => throw new ArgumentException(
                "Media Foundation encoder requires BGRA pixels or a Windows capture surface.",
                nameof(frame)),
        };
        // Sized from the BGRA buffer rather than frame.Width and frame.Height, since surface
        // read-back reports its own dimensions.
        EnsureEncoder(bgra.Width, bgra.Height, profile);
        var nv12 = _converter.Convert(bgra);
        // Output capacity is at least 1 MiB or one byte per pixel: 640x480 gets 1,048,576 bytes
        // and 1920x1080 gets 2,073,600. The timestamp below is the sequence times whole ticks per
        // frame; at 30 fps that is 10,000,000 / 30 = 333,333, so frame 90 gets 29,999,970, and
        // checked turns overflow into an exception.
        var buffer = new byte[Math.Max(1024 * 1024, _width * _height)];
        // Contract timestamps use 100ns ticks.
        var timestamp = checked(frame.Sequence * (TimeSpan.TicksPerSecond / _fps));
        // The exchange is evaluated first on every call, so a pending request is always consumed
        // here. Otherwise a key frame is forced when none has been seen since the encoder was
        // created, or when at least two seconds of capture time have passed, for example last key
        // at 10.0 s and this frame at 12.0 s.
        var keyFrame = Interlocked.Exchange(ref _keyFrameRequested, 0) != 0
            || _lastKeyFrameAt is null
            || frame.CapturedAt - _lastKeyFrameAt.Value >= KeyFrameInterval;
        var result = _native.Encode(_encoder,
            nv12.Pixels.ToArray(),
            timestamp,
            keyFrame,
            buffer,
            out var size,
            out var isKeyFrame);
        // Nothing to emit yet: the frame keeps its sequence and capture time, carries no bytes,
        // and _lastKeyFrameAt stays unchanged.
        if (result == NeedMoreInput)
        {
            return ValueTask.FromResult(new EncodedVideoFrame(frame.Sequence, false,
                ReadOnlyMemory<byte>.Empty, frame.CapturedAt));
        }
        // Any other negative result throws; non-negative results fall through.
        Marshal.ThrowExceptionForHR(result);
        // The interval is measured from what the module actually produced, not from what was
        // requested.
        if (isKeyFrame) _lastKeyFrameAt = frame.CapturedAt;
        // The size comes from the module; the checked cast throws if it exceeds int range and the
        // slice throws if it exceeds the buffer.
        var access = NormalizeAnnexB(buffer.AsSpan(0, checked((int)size)));
        return ValueTask.FromResult(new EncodedVideoFrame(frame.Sequence, isKeyFrame,
            access, frame.CapturedAt));
    }
    public void RequestKeyFrame()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Only sets the flag; the next EncodeAsync reads and clears it.
        Interlocked.Exchange(ref _keyFrameRequested, 1);
    }

    /// <summary>
    /// Reuses the native encoder while width, height and frame rate stay the same, applying a
    /// bitrate change in place; a change to any of those three destroys and recreates it. For
    /// example 2500 kbps becomes 2,500,000 bits per second.
    /// </summary>
    private void EnsureEncoder(int width, int height, StreamProfile profile)
    {
        // Contract frame rate is frames/second; native bitrate is bits/second.
        var bitrate = profile.BitrateKbps * 1_000;
        if (_encoder != 0 && width == _width && height == _height &&
            profile.FramesPerSecond == _fps)
        {
            // No native call is made when the bitrate is unchanged; a failing SetBitrate throws
            // before _bitrate is updated.
            if (bitrate != _bitrate) Marshal.ThrowExceptionForHR(_native.SetBitrate(_encoder, bitrate));
            _bitrate = bitrate;
            return;
        }
        // Recreation path: the old encoder is released first, and clearing _lastKeyFrameAt makes
        // the next frame a key frame.
        if (_encoder != 0) _native.Destroy(_encoder);
        _encoder = 0;
        _lastKeyFrameAt = null;
        // The cached settings are written only after Create succeeds, so a failed creation does
        // not record the new size, rate or bitrate.
        Marshal.ThrowExceptionForHR(_native.Create(width, height,
            profile.FramesPerSecond,
            bitrate,
            out _encoder));
        (_width, _height, _fps, _bitrate) = (width, height, profile.FramesPerSecond, bitrate);
    }

    /// <summary>
    /// Returns Annex B input unchanged; otherwise treats the data as 4-byte big-endian
    /// length-prefixed NAL units and rewrites each prefix as a 00 00 00 01 start code. A first
    /// length of 256 to 511 bytes also begins with 00 00 01, so a start code counts only when the
    /// data does not read as a whole run of length prefixes.
    /// </summary>
    public static byte[] NormalizeAnnexB(ReadOnlySpan<byte> encoded)
    {
        // Empty input gives an empty array rather than an exception.
        if (encoded.Length == 0) return Array.Empty<byte>();
        // Start-code input is still rewritten when it also parses as length prefixes: 00 00 01 2C
        // followed by exactly 300 bytes reads as one 300-byte NAL unit and is converted.
        if ((encoded.StartsWith(new byte[] { 0, 0, 1 }) ||
             encoded.StartsWith(new byte[] { 0, 0, 0, 1 })) && !IsLengthPrefixed(encoded))
            return encoded.ToArray();
        // Each 4-byte prefix is replaced by a 4-byte start code, so the output is the same length
        // as the input.
        using var output = new MemoryStream(encoded.Length + 32);
        var offset = 0;
        while (offset + 4 <= encoded.Length)
        {
            // A first byte of 0x80 or more makes the length negative, which the next check
            // rejects.
            var length = (encoded[offset] << 24) | (encoded[offset + 1] << 16) |
                         (encoded[offset + 2] << 8) | encoded[offset + 3];
            offset += 4;
            if (length <= 0 || offset + length > encoded.Length)
                throw new InvalidDataException("Invalid H.264 AVCC NAL layout.");
            output.Write(new byte[] { 0, 0, 0, 1 });
            output.Write(encoded.Slice(offset, length));
            offset += length;
        }
        // Only 1 to 3 leftover bytes can reach here, too few for another prefix.
        if (offset != encoded.Length)
            throw new InvalidDataException("Trailing bytes in H.264 AVCC payload.");
        return output.ToArray();
    }

    /// <summary>
    /// True only when positive big-endian 32-bit lengths, each fitting in the bytes after it,
    /// consume the whole span; any bad length or 1 to 3 trailing bytes gives false.
    /// </summary>
    private static bool IsLengthPrefixed(ReadOnlySpan<byte> encoded)
    {
        var offset = 0;
        while (offset + 4 <= encoded.Length)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(encoded[offset..]);
            // Comparing against the remaining bytes, which the loop condition keeps non-negative,
            // avoids computing offset + 4 + length, which could overflow int.
            if (length <= 0 || length > encoded.Length - offset - 4) return false;
            offset += 4 + length;
        }
        return offset == encoded.Length;
    }

    public ValueTask DisposeAsync()
    {
        // Repeat calls do nothing.
        if (_disposed) return ValueTask.CompletedTask;
        // The encoder is destroyed before the module is freed, because Destroy calls into that
        // module.
        if (_encoder != 0) _native.Destroy(_encoder);
        _encoder = 0;
        _native.Dispose();
        _disposed = true;
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// Loads the native module from a directory and binds its exported functions to cdecl
    /// delegates; each int they return is an HRESULT that the caller checks.
    /// </summary>
    private sealed class Native : IDisposable
    {
        private readonly nint _handle;
        private readonly CreateDelegate _create;
        private readonly EncodeDelegate _encode;
        private readonly SetBitrateDelegate _setBitrate;
        private readonly ReadBgraDelegate _readBgra;
        private readonly DestroyDelegate _destroy;
        public Native(string directory)
        {
            // The path is made absolute so the module loads from exactly that directory; a missing
            // export makes Get throw during construction.
            _handle = NativeLibrary.Load(Path.Combine(Path.GetFullPath(directory),
                "taltavel-mf-encoder.dll"));
            _create = Get<CreateDelegate>("taltavel_mf_create");
            _encode = Get<EncodeDelegate>("taltavel_mf_encode");
            _setBitrate = Get<SetBitrateDelegate>("taltavel_mf_set_bitrate");
            _readBgra = Get<ReadBgraDelegate>("taltavel_d3d11_read_bgra");
            _destroy = Get<DestroyDelegate>("taltavel_mf_destroy");
        }
        public int Create(int width, int height, int fps, int bitrate,
            out nint encoder) =>
            _create((uint)width, (uint)height, (uint)fps, (uint)bitrate, out encoder);
        public int Encode(nint encoder, byte[] input, long timestamp, bool forceKeyframe,
            byte[] output, out uint size, out bool keyframe)
        {
            // The force flag is passed as 0 or 1, the key-frame flag comes back as an int, and the
            // output capacity is the full array length.
            var result = _encode(encoder, input, (uint)input.Length, timestamp,
                forceKeyframe ? 1 : 0, output, (uint)output.Length, out size, out var key);
            keyframe = key != 0;
            return result;
        }
        public int SetBitrate(nint encoder, int bitrate) => _setBitrate(encoder, (uint)bitrate);

        public BgraFrameBuffer ReadBgra(Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface surface,
            int expectedWidth,
            int expectedHeight)
        {
            // Sized at 4 bytes per pixel for the expected size, so 1920x1080 needs 8,294,400
            // bytes.
            var output = new byte[checked(expectedWidth * expectedHeight * 4)];
            // Gets a COM interface pointer for the surface, which the finally block releases.
            var unknown = WinRT.MarshalInterface<Windows.Graphics.DirectX.Direct3D11
                .IDirect3DSurface>.FromManaged(surface);
            try
            {
                Marshal.ThrowExceptionForHR(_readBgra(unknown, output, (uint)output.Length,
                    out var width, out var height, out var stride, out var outputSize));
                // The module reports how many bytes it wrote and the buffer is resized to match;
                // width, height and stride also come from the module, not from the expected
                // values.
                if (outputSize != output.Length) Array.Resize(ref output, checked((int)outputSize));
                return checked(new BgraFrameBuffer((int)width, (int)height, (int)stride, output));
            }
            finally
            {
                if (unknown != 0) Marshal.Release(unknown);
            }
        }

        public void Destroy(nint encoder) => _destroy(encoder);
        public void Dispose() => NativeLibrary.Free(_handle);
        /// <summary>
        /// Resolves an export by name and wraps it as a delegate; GetExport throws if the name is
        /// absent.
        /// </summary>
        private T Get<T>(string name) where T : Delegate =>
            Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_handle, name));
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateDelegate(uint width, uint height, uint fps, uint bitrate,
            out nint encoder);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int EncodeDelegate(nint encoder, byte[] input, uint inputSize,
            long timestamp, int forceKeyframe, byte[] output, uint capacity,
            out uint outputSize, out int keyframe);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int SetBitrateDelegate(nint encoder, uint bitrate);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ReadBgraDelegate(nint surface, byte[] output, uint capacity,
            out uint width, out uint height, out uint stride, out uint outputSize);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DestroyDelegate(nint encoder);
    }
}
