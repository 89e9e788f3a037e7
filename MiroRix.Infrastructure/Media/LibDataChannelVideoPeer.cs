using System.Runtime.InteropServices;
using System.Text;
using MiroRix.Core.Media;
using MiroRix.Core.RemoteInput;

namespace MiroRix.Infrastructure.Media;

public sealed class LibDataChannelVideoPeer : IWebRtcSignalingPeer
{
    private static readonly string[] SdpLineSeparators = ["\r\n", "\n"];
    private readonly GCHandle _selfHandle;
    /// <summary>
    /// The delegates are held in fields for the life of the peer so the garbage collector cannot
    /// collect them while native code still holds their function pointers.
    /// </summary>
    private readonly Native.DescriptionCallback _descriptionCallback;
    private readonly Native.CandidateCallback _candidateCallback;
    private readonly Native.StateCallback _stateCallback;
    private readonly Native.DataChannelCallback _dataChannelCallback;
    private readonly Native.TrackCallback _trackCallback;
    private readonly Native.SimpleCallback _openCallback;
    private readonly Native.SimpleCallback _closedCallback;
    private readonly Native.PliCallback _pliCallback;
    private readonly Native.MessageCallback _messageCallback;
    private readonly RemoteInputSession? _inputSession;
    private readonly bool _sendVideoTrack;
    private readonly bool _sendAudioTrack;
    private readonly bool _sendCameraTrack;
    private nint _cname;
    private nint _audioCname;
    private nint _cameraCname;
    private bool _peerConnected;
    private bool _trackOpen;
    private uint _rtpTimestamp;
    private uint _audioRtpTimestamp;
    private uint _cameraRtpTimestamp;
    private DateTimeOffset? _lastFrameAt;
    private DateTimeOffset? _lastCameraFrameAt;
    private int _peerId = -1;
    private int _trackId = -1;
    private int _audioTrackId = -1;
    private int _cameraTrackId = -1;
    private int _inputChannelId = -1;
    private string _connectionType = "unknown";
    private bool _disposed;
    private readonly object _sync = new();

    public string State { get; private set; } = "NEW";

    public LibDataChannelVideoPeer(
        string nativeDirectory,
        IReadOnlyList<string>? iceServers = null,
        bool sendVideoTrack = true,
        bool relayOnly = false,
        RemoteInputSession? inputSession = null,
        bool sendAudioTrack = false,
        bool sendCameraTrack = false)
    {
        // The environment variables are set before Native.Load, so the native libraries see them
        // when they load.
        var libGnuTlsPath = Path.Combine(nativeDirectory, "libgiognutls.dll");
        if (File.Exists(libGnuTlsPath))
        {
            Environment.SetEnvironmentVariable("GIO_EXTRA_MODULES", nativeDirectory);
            Environment.SetEnvironmentVariable("GIO_USE_TLS", "gnutls");
        }

        Native.Load(nativeDirectory);
        // The handle keeps this instance reachable and gives a stable pointer that every native
        // callback passes back; it is freed only in DisposeAsync.
        _selfHandle = GCHandle.Alloc(this);
        _descriptionCallback = OnDescription;
        _candidateCallback = OnCandidate;
        _stateCallback = OnState;
        _dataChannelCallback = OnDataChannel;
        _trackCallback = OnRemoteTrack;
        _openCallback = OnTrackOpen;
        _closedCallback = OnTrackClosed;
        _pliCallback = OnPli;
        _messageCallback = OnInputMessage;
        _sendVideoTrack = sendVideoTrack;
        _sendAudioTrack = sendAudioTrack;
        _sendCameraTrack = sendCameraTrack;
        _inputSession = inputSession;
        // Auto-negotiation is disabled in CreatePeer, so no description is produced until
        // StartAsync or SetRemoteDescriptionAsync calls rtcSetLocalDescription.
        _peerId = Native.CreatePeer(iceServers ?? [], relayOnly);
        Ensure(_peerId, "create peer");
        // The user pointer is set before any callback is registered, so no callback can run with a
        // missing pointer.
        Native.rtcSetUserPointer(_peerId, GCHandle.ToIntPtr(_selfHandle));
        Ensure(Native.rtcSetLocalDescriptionCallback(_peerId, _descriptionCallback), "description callback");
        Ensure(Native.rtcSetLocalCandidateCallback(_peerId, _candidateCallback), "candidate callback");
        Ensure(Native.rtcSetStateChangeCallback(_peerId, _stateCallback), "state callback");
        // Every incoming data channel goes through OnDataChannel, which deletes all but the
        // expected input channel.
        Ensure(Native.rtcSetDataChannelCallback(_peerId, _dataChannelCallback), "data-channel rejection callback");
        Ensure(Native.rtcSetTrackCallback(_peerId, _trackCallback), "remote track callback");
    }

    public event Action<WebRtcSessionDescription>? LocalDescription;
    public event Action<WebRtcIceCandidate>? LocalCandidate;
    public event Action? KeyFrameRequested;
    public event Action? CameraKeyFrameRequested;
    public event Action? InputAccepted;

    public string ConnectionType
    {
        get
        {
            // The candidate pair is read lazily when it was not yet known at the time the
            // connected state arrived.
            if (_peerConnected && string.Equals(_connectionType, "unknown", StringComparison.Ordinal))
            {
                UpdateConnectionType();
            }

            return _connectionType;
        }
    }

    public ValueTask StartAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        if (_inputSession is not null && _inputChannelId < 0)
        {
            _inputChannelId = Native.rtcCreateDataChannel(_peerId, "taltavel-input-v1");
            Ensure(_inputChannelId, "create input data channel");
            ConfigureInputChannel(_inputChannelId, GCHandle.ToIntPtr(_selfHandle));
        }
        if (_sendVideoTrack && _trackId < 0)
        {
            AddVideoTrack(102, "video", "42e028");
        }
        if (_sendAudioTrack && _audioTrackId < 0)
        {
            // PT 111 is the dynamic payload type conventionally used for Opus.
            AddAudioTrack(111, "audio");
        }
        if (_sendCameraTrack && _cameraTrackId < 0)
        {
            AddCameraTrack(103, "camera", "42e028");
        }

        // A null type makes libdatachannel create an offer; every track and the input channel must
        // be added before this call so they appear in it.
        Ensure(Native.rtcSetLocalDescription(_peerId, null), "create local offer");
        return ValueTask.CompletedTask;
    }

    public ValueTask SetRemoteDescriptionAsync(WebRtcSessionDescription description, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // When answering, the video track is built from the viewer's offer so its payload type,
        // mid and profile match. The track must exist before the remote description is applied.
        if (_sendVideoTrack && _trackId < 0)
        {
            var negotiatedTrackDescription = ParseH264Track(description.Sdp);
            AddVideoTrack(
                negotiatedTrackDescription.PayloadType,
                negotiatedTrackDescription.Mid,
                negotiatedTrackDescription.ProfileLevelId);
        }
        Ensure(Native.rtcSetRemoteDescription(_peerId, description.Sdp, description.Type), "remote description");
        // Only a remote offer needs a local answer; a remote answer completes the exchange this
        // peer started.
        if (string.Equals(description.Type, "offer", StringComparison.Ordinal))
        {
            Ensure(Native.rtcSetLocalDescription(_peerId, "answer"), "create local answer");
        }

        return ValueTask.CompletedTask;
    }

    public ValueTask AddRemoteCandidateAsync(WebRtcIceCandidate candidate, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        Ensure(Native.rtcAddRemoteCandidate(_peerId, candidate.Candidate, candidate.Mid), "remote candidate");
        return ValueTask.CompletedTask;
    }

    public ValueTask SendAsync(EncodedVideoFrame frame, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // The first frame takes the track's own starting timestamp; later frames advance it by the
        // capture-time gap on the 90 kHz clock.
        if (_lastFrameAt is null)
        {
            Ensure(Native.rtcGetCurrentTrackTimestamp(_trackId, out _rtpTimestamp), "read RTP timestamp");
        }
        else
        {
            // Gaps are clamped to at least 1 ms and the step to at least 1 tick, so equal or
            // backward capture times still move the timestamp forward. For 1/30 s the step is 3000
            // ticks.
            var seconds = Math.Max(0.001, (frame.CapturedAt - _lastFrameAt.Value).TotalSeconds);
            // The uint addition wraps past 2^32, as RTP timestamps do.
            _rtpTimestamp += (uint)Math.Max(1, Math.Round(seconds * 90_000));
        }

        _lastFrameAt = frame.CapturedAt;
        Ensure(Native.rtcSetTrackRtpTimestamp(_trackId, _rtpTimestamp), "set RTP timestamp");
        // The payload is copied into an array because the native send takes a byte[].
        var payload = frame.Payload.ToArray();
        Ensure(Native.rtcSendMessage(_trackId, payload, payload.Length), "send H264 frame");
        return ValueTask.CompletedTask;
    }

    public ValueTask SendAudioAsync(EncodedAudioFrame frame, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        // With no audio track or an empty payload the frame is dropped without an error.
        if (_audioTrackId < 0 || frame.Payload.IsEmpty) return ValueTask.CompletedTask;
        // Zero stands for "not yet started", so the first frame reads the track's timestamp. Later
        // frames add the sample count on the 48 kHz clock: a 20 ms frame adds 960.
        if (_audioRtpTimestamp == 0) Ensure(Native.rtcGetCurrentTrackTimestamp(_audioTrackId, out _audioRtpTimestamp), "read audio RTP timestamp");
        else _audioRtpTimestamp += (uint)frame.Samples;
        Ensure(Native.rtcSetTrackRtpTimestamp(_audioTrackId, _audioRtpTimestamp), "set audio RTP timestamp");
        var payload = frame.Payload.ToArray();
        Ensure(Native.rtcSendMessage(_audioTrackId, payload, payload.Length), "send Opus frame");
        return ValueTask.CompletedTask;
    }

    public ValueTask SendCameraAsync(EncodedVideoFrame frame, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ThrowIfDisposed();
        if (_cameraTrackId < 0 || frame.Payload.IsEmpty) return ValueTask.CompletedTask;
        // Same timing as SendAsync: a 90 kHz clock, with each step at least 1 ms and at least one
        // tick.
        if (_lastCameraFrameAt is null) Ensure(Native.rtcGetCurrentTrackTimestamp(_cameraTrackId, out _cameraRtpTimestamp), "read camera RTP timestamp");
        else _cameraRtpTimestamp += (uint)Math.Max(1, Math.Round(Math.Max(0.001, (frame.CapturedAt - _lastCameraFrameAt.Value).TotalSeconds) * 90_000));
        _lastCameraFrameAt = frame.CapturedAt;
        Ensure(Native.rtcSetTrackRtpTimestamp(_cameraTrackId, _cameraRtpTimestamp), "set camera RTP timestamp");
        var payload = frame.Payload.ToArray();
        Ensure(Native.rtcSendMessage(_cameraTrackId, payload, payload.Length), "send camera H264 frame");
        return ValueTask.CompletedTask;
    }

    public ValueTask CloseAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        lock (_sync)
        {
            // CloseAsync closes the native handles but keeps their ids; DisposeAsync deletes them
            // and frees the CNAME strings and the self handle.
            if (_disposed) return ValueTask.CompletedTask;
            // Ending input is wrapped so that an exception there does not stop the native handles
            // from being closed.
            EndInputSafely();
            if (_inputChannelId >= 0) Native.rtcClose(_inputChannelId);
            if (_trackId >= 0) Native.rtcClose(_trackId);
            if (_audioTrackId >= 0) Native.rtcClose(_audioTrackId);
            if (_cameraTrackId >= 0) Native.rtcClose(_cameraTrackId);
            if (_peerId >= 0) Native.rtcClosePeerConnection(_peerId);
            State = "CLOSED";
        }
        return ValueTask.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (_disposed) return ValueTask.CompletedTask;
            EndInputSafely();
            if (_inputChannelId >= 0)
            {
                Native.rtcDeleteDataChannel(_inputChannelId);
                _inputChannelId = -1;
            }
            if (_trackId >= 0)
            {
                Native.rtcDeleteTrack(_trackId);
                _trackId = -1;
            }
            if (_audioTrackId >= 0)
            {
                Native.rtcDeleteTrack(_audioTrackId);
                _audioTrackId = -1;
            }
            if (_cameraTrackId >= 0)
            {
                Native.rtcDeleteTrack(_cameraTrackId);
                _cameraTrackId = -1;
            }
            if (_peerId >= 0)
            {
                Native.rtcDeletePeerConnection(_peerId);
                _peerId = -1;
            }
            if (_cname != nint.Zero)
            {
                Marshal.FreeCoTaskMem(_cname);
                _cname = nint.Zero;
            }
            if (_audioCname != nint.Zero)
            {
                Marshal.FreeCoTaskMem(_audioCname);
                _audioCname = nint.Zero;
            }
            if (_cameraCname != nint.Zero)
            {
                Marshal.FreeCoTaskMem(_cameraCname);
                _cameraCname = nint.Zero;
            }
            // _disposed is set before the handle is freed, under the same lock that
            // UpdateConnectionType takes.
            _disposed = true;
            if (_selfHandle.IsAllocated)
            {
                _selfHandle.Free();
            }
            State = "CLOSED";
        }
        return ValueTask.CompletedTask;
    }

    private void OnDescription(int _, nint sdp, nint type, nint pointer) =>
        SafeInvoke(() => FromPointer(pointer).LocalDescription?.Invoke(
            new WebRtcSessionDescription(Marshal.PtrToStringUTF8(sdp)!, Marshal.PtrToStringUTF8(type)!)));

    private void OnCandidate(int _, nint candidate, nint mid, nint pointer) =>
        SafeInvoke(() => FromPointer(pointer).LocalCandidate?.Invoke(
            new WebRtcIceCandidate(Marshal.PtrToStringUTF8(candidate)!, Marshal.PtrToStringUTF8(mid)!)));

    private void OnState(int _, int state, nint pointer) => SafeInvoke(() =>
    {
        var peer = FromPointer(pointer);
        // State 2 is the connected state, as the State mapping below shows; any other state clears
        // the flag.
        peer._peerConnected = state == 2;
        // Input starts only when the peer is connected and the channel is already open; otherwise
        // OnTrackOpen starts it when the channel opens.
        if (state == 2
            && peer._inputChannelId >= 0
            && Native.rtcIsOpen(peer._inputChannelId))
        {
            peer._inputSession?.Connect();
        }
        else if (state is 3 or 4 or 5)
        {
            peer._inputSession?.Suspend();
        }
        peer.State = state switch
        {
            0 => "NEW",
            1 => "CONNECTING",
            2 => peer._trackOpen ? "CONNECTED" : "CONNECTING",
            3 => "DISCONNECTED",
            4 => "FAILED",
            _ => "CLOSED"
        };
        if (state == 2)
        {
            peer.UpdateConnectionType();
        }
    });

    private void OnDataChannel(int _, int channel, nint pointer) => SafeInvoke(() =>
    {
        var peer = FromPointer(pointer);
        // A label longer than this buffer makes the label read fail, and the channel is then
        // rejected.
        var label = new StringBuilder(64);
        var reliability = new Native.Reliability();
        // A channel is kept only when input is enabled, its label matches, it is ordered and
        // reliable, and no input channel exists yet. Anything else, including a second channel, is
        // deleted.
        if (peer._inputSession is null
            || Native.rtcGetDataChannelLabel(channel, label, label.Capacity) < 0
            || !string.Equals(
                label.ToString(),
                "taltavel-input-v1",
                StringComparison.Ordinal)
            || Native.rtcGetDataChannelReliability(channel, ref reliability) < 0
            || reliability.Unordered
            || reliability.Unreliable
            || peer._inputChannelId >= 0)
        {
            _ = Native.rtcDeleteDataChannel(channel);
            return;
        }
        peer._inputChannelId = channel;
        peer.ConfigureInputChannel(channel, pointer);
    });

    private void OnRemoteTrack(int _, int track, nint pointer) =>
        SafeInvoke(() =>
        {
            // Remote tracks get the same user pointer and open/close callbacks as local ones, so
            // they run through OnTrackOpen and OnTrackClosed.
            Native.rtcSetUserPointer(track, pointer);
            Ensure(Native.rtcSetOpenCallback(track, FromPointer(pointer)._openCallback), "remote track open callback");
            Ensure(Native.rtcSetClosedCallback(track, FromPointer(pointer)._closedCallback), "remote track close callback");
        });

    private void OnTrackOpen(int id, nint pointer) => SafeInvoke(() =>
    {
        var peer = FromPointer(pointer);
        // The id is that of the track or channel; the input channel, audio and camera are checked
        // first so that only other ids change _trackOpen and State.
        if (id == peer._inputChannelId)
        {
            if (peer._peerConnected)
            {
                peer._inputSession?.Connect();
            }
            return;
        }
        // Audio and camera opening or closing leaves the reported state alone.
        if (id == peer._audioTrackId || id == peer._cameraTrackId) return;
        peer._trackOpen = true;
        if (peer._peerConnected) peer.State = "CONNECTED";
    });

    private void OnTrackClosed(int id, nint pointer) => SafeInvoke(() =>
    {
        var peer = FromPointer(pointer);
        if (id == peer._inputChannelId)
        {
            peer._inputSession?.Suspend();
            return;
        }
        if (id == peer._audioTrackId || id == peer._cameraTrackId) return;
        peer._trackOpen = false;
        peer.State = "CLOSED";
    });

    private void OnInputMessage(int id, nint message, int size, nint pointer) => SafeInvoke(() =>
    {
        var peer = FromPointer(pointer);
        // Messages from any channel other than the accepted input channel, or with a null buffer,
        // are ignored.
        if (id != peer._inputChannelId ||
            peer._inputSession is null ||
            message == nint.Zero)
        {
            return;
        }
        // A negative size is read as -(count + 1), the form used when the message arrives as a
        // string, so -6 gives 5 bytes; positive sizes are taken as the byte count.
        var count = size < 0 ? -size - 1 : size;
        // Empty messages and anything over 4096 bytes are dropped before any copy, so the input
        // session never sees them.
        if (count is <= 0 or > RemoteInputProtocol.MaximumMessageBytes)
        {
            return;
        }
        var bytes = new byte[count];
        Marshal.Copy(message, bytes, 0, count);

        var result = peer._inputSession.Process(bytes);
        if (result.Accepted) peer.InputAccepted?.Invoke();
    });

    private void OnPli(int id, nint pointer) => SafeInvoke(() =>
    {
        var peer = FromPointer(pointer);
        // A PLI from the camera track asks for a camera key frame; a PLI from any other id asks
        // for a screen key frame.
        if (id == peer._cameraTrackId) peer.CameraKeyFrameRequested?.Invoke();
        else peer.KeyFrameRequested?.Invoke();
    });

    private void EndInputSafely()
    {
        // Exceptions from ending the session are swallowed so shutdown always continues.
        try { _inputSession?.End(); }
        catch (Exception) {}
    }

    private void UpdateConnectionType()
    {
        lock (_sync)
        {
            // The lock and the check stop a read of the candidate pair after the peer has been
            // deleted.
            if (_disposed || _peerId < 0)
            {
                return;
            }

            var local = new StringBuilder(1024);
            var remote = new StringBuilder(1024);
            if (Native.rtcGetSelectedCandidatePair(_peerId, local, local.Capacity, remote, remote.Capacity) >= 0)
            {
                // The connection counts as relayed when either side of the selected pair is a
                // relay candidate.
                var isRelay =
                    local.ToString().Contains(" typ relay", StringComparison.OrdinalIgnoreCase) ||
                    remote.ToString().Contains(" typ relay", StringComparison.OrdinalIgnoreCase);
                _connectionType = isRelay ? "relay" : "direct";
            }
        }
    }

    /// <summary>
    /// The callbacks are set on both locally created and accepted channels, with the same user
    /// pointer as the peer.
    /// </summary>
    private void ConfigureInputChannel(int channel, nint pointer)
    {
        Native.rtcSetUserPointer(channel, pointer);
        Ensure(Native.rtcSetOpenCallback(channel, _openCallback), "input channel open callback");
        Ensure(Native.rtcSetClosedCallback(channel, _closedCallback), "input channel close callback");
        Ensure(Native.rtcSetMessageCallback(channel, _messageCallback), "input channel message callback");
    }

    internal static (byte PayloadType, string Mid, string ProfileLevelId) ParseH264Track(string sdp)
    {
        // Both CRLF and bare LF line endings are accepted.
        var lines = sdp.Split(SdpLineSeparators, StringSplitOptions.RemoveEmptyEntries);
        var h264Lines = lines.Select((line, lineIndex) => (line, lineIndex)).Where(entry =>
            entry.line.StartsWith("a=rtpmap:", StringComparison.OrdinalIgnoreCase)
            && entry.line.Contains(" H264/90000", StringComparison.OrdinalIgnoreCase));
        foreach (var (line, rtpmapIndex) in h264Lines)
        {
            var separator = line.IndexOf(' ');
            // Characters from index 9 up to the first space are the payload type, as in
            // "a=rtpmap:96 H264/90000" giving 96. Values that are not a byte are skipped.
            if (separator < 10 ||
                !byte.TryParse(line.AsSpan(9, separator - 9), out var payloadType))
            {
                continue;
            }
            var fmtp = lines.FirstOrDefault(candidate => candidate.StartsWith($"a=fmtp:{payloadType} ", StringComparison.OrdinalIgnoreCase));
            // Only H.264 payload types with packetization-mode=1 are accepted; the first match in
            // SDP order wins.
            if (fmtp?.Contains("packetization-mode=1", StringComparison.OrdinalIgnoreCase) == true)
            {
                // This profile is used when the fmtp line has no profile-level-id.
                var profileLevelId = "42e01f";
                const string prefix = "profile-level-id=";
                var index = fmtp.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);
                if (index >= 0)
                {
                    // The value stops at the next ';', with spaces trimmed.
                    profileLevelId = fmtp[(index + prefix.Length)..].Split(';', StringSplitOptions.TrimEntries)[0];
                }
                // The a=mid line of the media section that holds this format is used; with none,
                // "video" is used.
                static bool IsMediaLine(string candidate) => candidate.StartsWith("m=", StringComparison.Ordinal);
                var sectionStart = Array.FindLastIndex(lines, rtpmapIndex, IsMediaLine) + 1;
                var sectionEnd = Array.FindIndex(lines, rtpmapIndex, IsMediaLine);
                var mid = lines[sectionStart..(sectionEnd < 0 ? lines.Length : sectionEnd)]
                    .FirstOrDefault(candidate => candidate.StartsWith("a=mid:", StringComparison.OrdinalIgnoreCase))?[6..] ?? "video";
                return (payloadType, mid, profileLevelId);
            }
        }
        // An offer with no usable H.264 format cannot be answered, so the remote description is
        // never applied.
        throw new InvalidOperationException("Remote offer does not contain H.264 packetization-mode=1.");
    }

    /// <summary>
    /// Sizes and offsets of the native structs are exposed so their layout can be checked against
    /// the native headers.
    /// </summary>
    internal static (int ConfigurationSize, int TransportPolicyOffset, int PortRangeBeginOffset,
        int MaximumMessageSizeOffset) GetNativeConfigurationLayout() =>
        (Marshal.SizeOf<Native.Configuration>(), Marshal.OffsetOf<Native.Configuration>(nameof(Native.Configuration.TransportPolicy)).ToInt32(),
            Marshal.OffsetOf<Native.Configuration>(nameof(Native.Configuration.PortRangeBegin)).ToInt32(),
            Marshal.OffsetOf<Native.Configuration>(nameof(Native.Configuration.MaxMessageSize)).ToInt32());

    internal static (int Size, int UnreliableOffset, int MaximumPacketLifetimeOffset) GetNativeReliabilityLayout() =>
        (Marshal.SizeOf<Native.Reliability>(),
            Marshal.OffsetOf<Native.Reliability>(nameof(Native.Reliability.Unreliable)).ToInt32(),
            Marshal.OffsetOf<Native.Reliability>(nameof(Native.Reliability.MaxPacketLifeTime)).ToInt32());

    private void AddVideoTrack(byte payloadType, string mid, string profileLevelId)
    {
        // A send-only H.264 section with NACK and PLI feedback; the packetizer and handlers below
        // must use the same payload type.
        var media =
            $"video 9 UDP/TLS/RTP/SAVPF {payloadType}\r\na=mid:{mid}\r\na=sendonly\r\na=rtpmap:{payloadType} H264/90000\r\na=rtcp-fb:{payloadType} nack\r\na=rtcp-fb:{payloadType} nack pli\r\na=fmtp:{payloadType} profile-level-id={profileLevelId};packetization-mode=1;level-asymmetry-allowed=1\r\n";
        _trackId = Native.rtcAddTrack(_peerId, media);
        Ensure(_trackId, "add H264 track");
        Native.rtcSetUserPointer(_trackId, GCHandle.ToIntPtr(_selfHandle));
        Ensure(Native.rtcSetOpenCallback(_trackId, _openCallback), "track open callback");
        Ensure(Native.rtcSetClosedCallback(_trackId, _closedCallback), "track close callback");
        // The CNAME memory is passed to native code as a raw pointer and freed only in
        // DisposeAsync.
        _cname = Marshal.StringToCoTaskMemUTF8("taltavel-agent");
        var initialization = Native.Packetizer.Create(_cname, payloadType);
        Ensure(Native.rtcSetH264Packetizer(_trackId, ref initialization), "H264 packetizer");
        // The sender-report reporter is chained before the NACK responder and PLI handler.
        Ensure(Native.rtcChainRtcpSrReporter(_trackId), "RTCP sender reporter");
        // Up to 128 sent packets are kept to answer retransmission requests.
        Ensure(Native.rtcChainRtcpNackResponder(_trackId, maxStoredPackets: 128), "NACK responder");
        Ensure(Native.rtcChainPliHandler(_trackId, _pliCallback), "PLI handler");
    }

    private void AddAudioTrack(byte payloadType, string mid)
    {
        var media = $"audio 9 UDP/TLS/RTP/SAVPF {payloadType}\r\na=mid:{mid}\r\na=sendonly\r\na=rtpmap:{payloadType} opus/48000/2\r\na=fmtp:{payloadType} minptime=10;useinbandfec=1\r\n";
        _audioTrackId = Native.rtcAddTrack(_peerId, media);
        Ensure(_audioTrackId, "add Opus track");
        Native.rtcSetUserPointer(_audioTrackId, GCHandle.ToIntPtr(_selfHandle));
        Ensure(Native.rtcSetOpenCallback(_audioTrackId, _openCallback), "audio track open callback");
        Ensure(Native.rtcSetClosedCallback(_audioTrackId, _closedCallback), "audio track close callback");
        _audioCname = Marshal.StringToCoTaskMemUTF8("taltavel-agent-audio");
        // Opus uses a 48 kHz RTP clock and does not use the H.264 NAL separator setting, so both
        // defaults are overridden.
        var init = Native.Packetizer.Create(_audioCname, payloadType); init.ClockRate = 48_000; init.NalSeparator = 0;
        Ensure(Native.rtcSetOpusPacketizer(_audioTrackId, ref init), "Opus packetizer"); Ensure(Native.rtcChainRtcpSrReporter(_audioTrackId), "audio RTCP sender reporter");
    }

    private void AddCameraTrack(byte payloadType, string mid, string profileLevelId)
    {
        var media = $"video 9 UDP/TLS/RTP/SAVPF {payloadType}\r\na=mid:{mid}\r\na=sendonly\r\na=rtpmap:{payloadType} H264/90000\r\na=rtcp-fb:{payloadType} nack\r\na=rtcp-fb:{payloadType} nack pli\r\na=fmtp:{payloadType} profile-level-id={profileLevelId};packetization-mode=1;level-asymmetry-allowed=1\r\n";
        _cameraTrackId = Native.rtcAddTrack(_peerId, media); Ensure(_cameraTrackId, "add camera H264 track");
        Native.rtcSetUserPointer(_cameraTrackId, GCHandle.ToIntPtr(_selfHandle));
        Ensure(Native.rtcSetOpenCallback(_cameraTrackId, _openCallback), "camera track open callback"); Ensure(Native.rtcSetClosedCallback(_cameraTrackId, _closedCallback), "camera track close callback");
        _cameraCname = Marshal.StringToCoTaskMemUTF8("taltavel-agent-camera"); var init = Native.Packetizer.Create(_cameraCname, payloadType);
        Ensure(Native.rtcSetH264Packetizer(_cameraTrackId, ref init), "camera H264 packetizer"); Ensure(Native.rtcChainRtcpSrReporter(_cameraTrackId), "camera RTCP sender reporter");
        Ensure(Native.rtcChainRtcpNackResponder(_cameraTrackId, 128), "camera NACK responder"); Ensure(Native.rtcChainPliHandler(_cameraTrackId, _pliCallback), "camera PLI handler");
    }

    /// <summary>
    /// The pointer must be the value from GCHandle.ToIntPtr(_selfHandle); every handle that fires
    /// callbacks has it set as its user pointer before those callbacks are registered.
    /// </summary>
    private static LibDataChannelVideoPeer FromPointer(nint pointer) =>
        (LibDataChannelVideoPeer)GCHandle.FromIntPtr(pointer).Target!;

    private static void SafeInvoke(Action callback)
    {
        try
        {
            callback();
        }
        catch
        {
            // Never let a managed exception cross the libdatachannel callback boundary.
        }
    }

    /// <summary>
    /// Native calls return negative values on failure; zero and positive values are success or ids.
    /// </summary>
    private static void Ensure(int result, string operation)
    {
        if (result < 0)
        {
            throw new InvalidOperationException($"libdatachannel failed to {operation}: {result}.");
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    private static class Native
    {
        private const string Library = "libdatachannel";
        private static readonly object LoadSync = new();
        private static readonly List<nint> Handles = [];
        private static string? _directory;

        [DllImport(Library, EntryPoint = "rtcCreatePeerConnection", CallingConvention = CallingConvention.Cdecl)]
        private static extern int rtcCreatePeerConnection(ref Configuration config);

        [DllImport(Library, EntryPoint = "rtcClosePeerConnection", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcClosePeerConnection(int pc);

        [DllImport(Library, EntryPoint = "rtcDeletePeerConnection", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcDeletePeerConnection(int pc);

        [DllImport(Library, EntryPoint = "rtcSetUserPointer", CallingConvention = CallingConvention.Cdecl)]
        public static extern void rtcSetUserPointer(int id, nint ptr);

        [DllImport(Library, EntryPoint = "rtcSetLocalDescriptionCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetLocalDescriptionCallback(int pc, DescriptionCallback cb);

        [DllImport(Library, EntryPoint = "rtcSetLocalCandidateCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetLocalCandidateCallback(int pc, CandidateCallback cb);

        [DllImport(Library, EntryPoint = "rtcSetStateChangeCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetStateChangeCallback(int pc, StateCallback cb);

        [DllImport(Library, EntryPoint = "rtcSetDataChannelCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetDataChannelCallback(int pc, DataChannelCallback cb);

        [DllImport(Library, EntryPoint = "rtcCreateDataChannel", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcCreateDataChannel(int pc,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string label);

        [DllImport(Library, EntryPoint = "rtcSetTrackCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetTrackCallback(int pc, TrackCallback cb);

        [DllImport(Library, EntryPoint = "rtcSetLocalDescription", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetLocalDescription(int pc,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string? type);

        [DllImport(Library, EntryPoint = "rtcSetRemoteDescription", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetRemoteDescription(int pc,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string sdp, [MarshalAs(UnmanagedType.LPUTF8Str)] string type);

        [DllImport(Library, EntryPoint = "rtcAddRemoteCandidate", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcAddRemoteCandidate(int pc,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string candidate, [MarshalAs(UnmanagedType.LPUTF8Str)] string mid);

        [DllImport(Library, EntryPoint = "rtcAddTrack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcAddTrack(int pc,
            [MarshalAs(UnmanagedType.LPUTF8Str)] string mediaDescription);

        [DllImport(Library, EntryPoint = "rtcDeleteTrack", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcDeleteTrack(int track);

        [DllImport(Library, EntryPoint = "rtcSetOpenCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetOpenCallback(int id, SimpleCallback cb);

        [DllImport(Library, EntryPoint = "rtcSetClosedCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetClosedCallback(int id, SimpleCallback cb);

        [DllImport(Library, EntryPoint = "rtcSetMessageCallback", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetMessageCallback(int id, MessageCallback cb);

        [DllImport(Library, EntryPoint = "rtcSetH264Packetizer", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetH264Packetizer(int track, ref Packetizer init);

        [DllImport(Library, EntryPoint = "rtcSetOpusPacketizer", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetOpusPacketizer(int track, ref Packetizer init);

        [DllImport(Library, EntryPoint = "rtcChainRtcpSrReporter", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcChainRtcpSrReporter(int track);

        [DllImport(Library, EntryPoint = "rtcChainRtcpNackResponder", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcChainRtcpNackResponder(int track, uint maxStoredPackets);

        [DllImport(Library, EntryPoint = "rtcChainPliHandler", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcChainPliHandler(int track, PliCallback cb);

        [DllImport(Library, EntryPoint = "rtcGetCurrentTrackTimestamp", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcGetCurrentTrackTimestamp(int track, out uint timestamp);

        [DllImport(Library, EntryPoint = "rtcSetTrackRtpTimestamp", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSetTrackRtpTimestamp(int track, uint timestamp);

        [DllImport(Library, EntryPoint = "rtcSendMessage", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcSendMessage(int id, byte[] data, int size);

        [DllImport(Library, EntryPoint = "rtcIsOpen", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool rtcIsOpen(int id);

        [DllImport(Library, EntryPoint = "rtcClose", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcClose(int id);

        [DllImport(Library, EntryPoint = "rtcDeleteDataChannel", CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcDeleteDataChannel(int channel);

        [DllImport(Library, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcGetDataChannelLabel(int channel, StringBuilder label, int size);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcGetDataChannelReliability(int channel, ref Reliability reliability);

        [DllImport(Library, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        public static extern int rtcGetSelectedCandidatePair(
            int pc,
            StringBuilder local,
            int localSize,
            StringBuilder remote,
            int remoteSize);

        public static void Load(string directory)
        {
            lock (LoadSync)
            {
                var full = Path.GetFullPath(directory);
                // Only one native directory per process is allowed; a second peer from the same
                // directory reuses the handles already loaded.
                if (_directory is not null &&
                    !StringComparer.OrdinalIgnoreCase.Equals(_directory, full))
                {
                    throw new InvalidOperationException("libdatachannel is already loaded from another directory.");
                }
                if (_directory is null)
                {
                    // Dependencies are loaded from the same directory first so that loading
                    // libdatachannel.dll finds them.
                    foreach (var name in new[] { "libunwind.dll", "libc++.dll", "libdatachannel.dll" })
                    {
                        Handles.Add(NativeLibrary.Load(Path.Combine(full, name)));
                    }
                    // The resolver maps the import name to the last handle loaded,
                    // libdatachannel.dll, so the three names must stay in dependency order with
                    // libdatachannel last. Other import names fall back to default resolution.
                    NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, _, _) =>
                        name == Library ? Handles[^1] : nint.Zero);
                    _directory = full;
                }
            }
        }

        public static int CreatePeer(IReadOnlyList<string> servers, bool relayOnly)
        {
            // The UTF-8 server strings and the pointer array only need to live until
            // rtcCreatePeerConnection returns; both are freed in the finally block.
            var serverPointers = servers.Select(Marshal.StringToCoTaskMemUTF8).ToArray();
            // With no servers a null array and a count of zero are passed.
            var serverArray = serverPointers.Length == 0
                ? nint.Zero
                : Marshal.AllocCoTaskMem(IntPtr.Size * serverPointers.Length);
            try
            {
                for (var index = 0; index < serverPointers.Length; index++)
                {
                    Marshal.WriteIntPtr(serverArray, index * IntPtr.Size, serverPointers[index]);
                }

                var config = new Configuration
                {
                    IceServers = serverArray,
                    IceServersCount = serverPointers.Length,
                    TransportPolicy = relayOnly ? 1 : 0,
                    EnableIceTcp = true,
                    DisableAutoNegotiation = true
                };
                return rtcCreatePeerConnection(ref config);
            }
            finally
            {
                if (serverArray != nint.Zero) Marshal.FreeCoTaskMem(serverArray);
                foreach (var pointer in serverPointers) Marshal.FreeCoTaskMem(pointer);
            }
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DescriptionCallback(int pc, nint sdp, nint type, nint ptr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void CandidateCallback(int pc, nint candidate, nint mid, nint ptr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void StateCallback(int pc, int state, nint ptr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void DataChannelCallback(int pc, int channel, nint ptr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void TrackCallback(int pc, int track, nint ptr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void SimpleCallback(int id, nint ptr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void MessageCallback(int id, nint message, int size, nint ptr);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PliCallback(int track, nint ptr);

        /// <summary>
        /// Field order and types must match the native packetizer init struct, since it is passed
        /// by ref.
        /// </summary>
        public struct Packetizer
        {
            // The caller keeps the CNAME pointer valid for the lifetime of the track.
            public uint Ssrc;
            public nint Cname;
            public byte PayloadType;
            public uint ClockRate;
            public ushort SequenceNumber;
            public uint Timestamp;
            public ushort MaxFragmentSize;
            public int NalSeparator;
            public int ObuPacketization;
            public byte PlayoutDelayId;
            public ushort PlayoutDelayMin;
            public ushort PlayoutDelayMax;
            public byte ColorSpaceId;
            public byte ColorChromaSitingHorz;
            public byte ColorChromaSitingVert;
            public byte ColorRange;
            public byte ColorPrimaries;
            public byte ColorTransfer;
            public byte ColorMatrix;

            /// <summary>
            /// SSRC, starting sequence number and starting timestamp are random per track. The SSRC
            /// is never zero.
            /// </summary>
            public static Packetizer Create(nint cname, byte payloadType) => new()
            {
                Ssrc = (uint)Random.Shared.Next(1, int.MaxValue),
                Cname = cname,
                PayloadType = payloadType,
                ClockRate = 90_000,
                SequenceNumber = (ushort)Random.Shared.Next(ushort.MaxValue),
                Timestamp = (uint)Random.Shared.Next(),
                NalSeparator = 3
            };
        }

        /// <summary>
        /// Field order and types must match the native configuration struct; the bools are one byte
        /// each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Configuration
        {
            public nint IceServers;
            public int IceServersCount;
            public nint ProxyServer;
            public nint BindAddress;
            public int CertificateType;
            public int TransportPolicy;
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableIceTcp;
            [MarshalAs(UnmanagedType.I1)]
            public bool EnableIceUdpMux;
            [MarshalAs(UnmanagedType.I1)]
            public bool DisableAutoNegotiation;
            [MarshalAs(UnmanagedType.I1)]
            public bool ForceMediaTransport;
            public ushort PortRangeBegin;
            public ushort PortRangeEnd;
            public int Mtu;
            public int MaxMessageSize;
        }

        /// <summary>
        /// Must match the native reliability struct; Unordered and Unreliable are one byte each.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Reliability
        {
            [MarshalAs(UnmanagedType.I1)]
            public bool Unordered;
            [MarshalAs(UnmanagedType.I1)]
            public bool Unreliable;
            public uint MaxPacketLifeTime;
            public uint MaxRetransmits;
        }
    }
}
