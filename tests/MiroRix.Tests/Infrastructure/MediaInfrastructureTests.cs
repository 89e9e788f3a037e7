using System.Security.Cryptography;
using MiroRix.Core.Media;
using MiroRix.Infrastructure.Media;

namespace MiroRix.Tests.Infrastructure;

public sealed class MediaInfrastructureTests
{
    [Fact]
    public void IceServerUriEmbedsEscapedCredentials()
    {
        // ':' and '@' in the credentials are percent-escaped so they cannot be mistaken for the
        // host separator. The transport query is dropped for turns.
        Assert.Equal("turns:u%3A1:p%402@turn.example:5349",
            NativeIceServerUri.AddCredentials("turns:turn.example:5349?transport=tcp", "u:1", "p@2"));
        // The "//" after the scheme is removed and the scheme's case kept. For turn the transport
        // query stays.
        Assert.Equal("TURN:u:p@turn.example:3478?transport=tcp",
            NativeIceServerUri.AddCredentials("TURN://turn.example:3478?transport=tcp", "u", "p"));
        // STUN URIs and strings without a scheme are refused.
        Assert.Throws<InvalidOperationException>(() => NativeIceServerUri.AddCredentials("stun:stun.example", "u", "p"));
        Assert.Throws<InvalidOperationException>(() => NativeIceServerUri.AddCredentials("turn.example", "u", "p"));
    }

    [Fact]
    public void DependencyVerifierChecksFilesAndChecksum()
    {
        var directory = Directory.CreateTempSubdirectory();
        try
        {
            var binary = Path.Combine(directory.FullName, "libdatachannel.dll");
            var licence = Path.Combine(directory.FullName, "LICENSE");
            // Upper-case hex; the final check shows lower-case is accepted too.
            var sha = Convert.ToHexString(SHA256.HashData("binary"u8));
            NativeMediaVerification Verify(string checksum) =>
                NativeMediaDependencyVerifier.Verify(new NativeMediaDependency(binary, checksum, licence));

            // Checks run in order: binary, licence, checksum form, checksum value. Each step
            // creates one more file to reach the next check.
            Assert.Equal("NATIVE_WEBRTC_BINARY_MISSING", Verify(sha).Code);
            File.WriteAllBytes(binary, "binary"u8.ToArray());
            Assert.Equal("NATIVE_WEBRTC_LICENSE_MISSING", Verify(sha).Code);
            File.WriteAllText(licence, "licence");
            // 'g' is not hex, so this fails on form before any comparison.
            Assert.Equal("NATIVE_WEBRTC_CHECKSUM_INVALID", Verify(sha[..63] + "g").Code);
            // Well-formed but wrong digest.
            Assert.Equal("NATIVE_WEBRTC_CHECKSUM_MISMATCH", Verify(new string('0', 64)).Code);
            Assert.Equal(new NativeMediaVerification(true, "NATIVE_WEBRTC_READY"), Verify(sha.ToLowerInvariant()));
        }
        finally
        {
            directory.Delete(recursive: true);
        }
    }

    [Fact]
    public void AnnexBNormalisationRewritesLengthPrefixes()
    {
        // Input is length-prefixed throughout. A length of 1 has the same bytes as a start code,
        // so the second NAL comes out unchanged.
        Assert.Equal(new byte[] { 0, 0, 0, 1, 0x65, 0x88, 0, 0, 0, 1, 0x41 },
            MediaFoundationH264Encoder.NormalizeAnnexB([0, 0, 0, 2, 0x65, 0x88, 0, 0, 0, 1, 0x41]));
        // Input already using a three-byte start code passes through untouched.
        Assert.Equal(new byte[] { 0, 0, 1, 0x65 }, MediaFoundationH264Encoder.NormalizeAnnexB([0, 0, 1, 0x65]));
        // A 300-byte NAL's length prefix is 00 00 01 2C, which starts like a three-byte start code.
        var slice = Enumerable.Repeat((byte)0x41, 300).ToArray();
        // Exactly 300 bytes follow, so the prefix is read as a length.
        Assert.Equal((byte[])[0, 0, 0, 1, .. slice], MediaFoundationH264Encoder.NormalizeAnnexB([0, 0, 1, 0x2C, .. slice]));
        Assert.Empty(MediaFoundationH264Encoder.NormalizeAnnexB([]));
        // The declared length runs past the end of the buffer.
        Assert.Throws<InvalidDataException>(() => MediaFoundationH264Encoder.NormalizeAnnexB([0, 0, 0, 5, 0x65]));
        // Too few trailing bytes remain to form another prefix.
        Assert.Throws<InvalidDataException>(() => MediaFoundationH264Encoder.NormalizeAnnexB([0, 0, 0, 2, 0x65, 0x88, 7]));
        // A prefix with the top bit set is refused rather than read as a huge or negative length.
        Assert.Throws<InvalidDataException>(() => MediaFoundationH264Encoder.NormalizeAnnexB([0x80, 0, 0, 1, 0x65]));
    }

    [Fact]
    public void H264TrackIsTakenFromTheFirstPacketizationModeOneFormat()
    {
        const string offer =
            "v=0\r\nm=video 9 UDP/TLS/RTP/SAVPF 96 97 98\r\na=mid:screen\r\n" +
            "a=rtpmap:96 H264/90000\r\na=fmtp:96 profile-level-id=42001f;packetization-mode=0\r\n" +
            "a=rtpmap:97 VP8/90000\r\n" +
            "a=rtpmap:98 H264/90000\na=fmtp:98 level-asymmetry-allowed=1; profile-level-id=640c1f ;packetization-mode=1\n";
        // Payload 96 is mode 0 and 97 is VP8, so 98 wins. Its fmtp has spaces around parameters
        // and LF-only line endings.
        Assert.Equal(((byte)98, "screen", "640c1f"), LibDataChannelVideoPeer.ParseH264Track(offer));
        const string audioFirst =
            "v=0\r\nm=audio 9 UDP/TLS/RTP/SAVPF 111\r\na=mid:0\r\na=rtpmap:111 opus/48000/2\r\n" +
            "m=video 9 UDP/TLS/RTP/SAVPF 102\r\na=rtpmap:102 H264/90000\r\na=fmtp:102 packetization-mode=1\r\na=mid:1\r\n" +
            "m=application 9 UDP/DTLS/SCTP webrtc-datachannel\r\na=mid:2\r\n";
        // The mid comes from the video section even when it follows the rtpmap. The profile
        // defaults to 42e01f when fmtp gives none.
        Assert.Equal(((byte)102, "1", "42e01f"), LibDataChannelVideoPeer.ParseH264Track(audioFirst));
        // With no m= line or mid, the mid defaults to "video".
        Assert.Equal(((byte)100, "video", "42e01f"),
            LibDataChannelVideoPeer.ParseH264Track("a=rtpmap:100 H264/90000\na=fmtp:100 packetization-mode=1"));
        Assert.Throws<InvalidOperationException>(() =>
            LibDataChannelVideoPeer.ParseH264Track("a=rtpmap:96 H264/90000\na=fmtp:96 packetization-mode=0"));
    }

    [Fact]
    public void NativeStructLayoutsMatchTheLibrary()
    {
        // Pinned sizes and offsets make drift between managed and native struct layouts fail here
        // instead of at marshalling time.
        Assert.Equal((56, 36, 44, 52), LibDataChannelVideoPeer.GetNativeConfigurationLayout());
        Assert.Equal((12, 1, 4), LibDataChannelVideoPeer.GetNativeReliabilityLayout());
    }

    [Fact]
    public void ConverterProducesLimitedRangeNv12()
    {
        // Two rows of white, red, black and blue pixel pairs, each row padded with eight junk bytes.
        byte[] row = [255, 255, 255, 0, 255, 255, 255, 0, 0, 0, 255, 0, 0, 0, 255, 0, 9, 9, 9, 9, 9, 9, 9, 9];
        byte[] second = [0, 0, 0, 0, 0, 0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 9, 9, 9, 9, 9, 9, 9, 9];
        // Stride 24 is 4 pixels × 4 bytes plus 8 padding bytes, which must be skipped.
        var frame = new BgraToNv12Converter().Convert(new BgraFrameBuffer(4, 2, 24, row.Concat(second).ToArray()));
        // Output planes are unpadded: both strides equal the width.
        Assert.Equal((4, 4), (frame.YStride, frame.UvStride));
        // Limited range maps white to 235 and black to 16.
        Assert.Equal(new byte[] { 235, 235, 82, 82, 16, 16, 41, 41 }, frame.YPlane.ToArray());
        // Left block: white over black averages to mid grey; right block: red over blue.
        Assert.Equal(new byte[] { 128, 128, 165, 175 }, frame.UvPlane.ToArray());

        var odd = new BgraToNv12Converter().Convert(new BgraFrameBuffer(3, 3, 12, new byte[36]));
        // Chroma rounds up to 2×2 blocks for 3×3, so the UV plane is 4 bytes by 2 rows: 9 + 8 =
        // 17.
        Assert.Equal(3 * 3 + 4 * 2, odd.Pixels.Length);
        Assert.All(odd.UvPlane.ToArray(), value => Assert.Equal(128, value));
        // A stride of 8 is below width × 4 = 16 and is refused.
        Assert.Throws<ArgumentException>(() => new BgraToNv12Converter().Convert(new BgraFrameBuffer(4, 2, 8, new byte[64])));
    }

    [Fact]
    public void NativeProbesReportUnsupportedPlatformOffWindows()
    {
        // These assertions expect to run off Windows, where each probe returns a code instead of
        // throwing.
        Assert.Equal("NATIVE_WEBRTC_PLATFORM_UNSUPPORTED", NativeWebRtcAbiProbe.Probe(AppContext.BaseDirectory).Code);
        Assert.Equal(new H264EncoderDiscoveryResult(false, 0, "MEDIA_FOUNDATION_PLATFORM_UNSUPPORTED"),
            MediaFoundationH264EncoderDiscovery.Probe());
        Assert.Equal(new MediaProbeResult(false, false, false, false, "NOT_WINDOWS"), new WindowsMediaCapabilityProbe().Probe());
    }
}
