/*
 * Checks whether Windows Media Foundation offers any encoder that takes NV12 video and produces
 * H.264, reporting readiness, the encoder count and a status code. Probe starts Media Foundation
 * in lite mode and enumerates matching encoder transforms. It then releases each returned
 * activation object, frees the array and shuts Media Foundation down, so nothing stays started
 * after the call.
 */
using System.Runtime.InteropServices;

namespace MiroRix.Infrastructure.Media;

/// <summary>
/// Ready is true only when at least one encoder was found; Code is a status string that carries the
/// HRESULT in hex on failure.
/// </summary>
public sealed record H264EncoderDiscoveryResult(bool Ready, int EncoderCount, string Code);

public static class MediaFoundationH264EncoderDiscovery
{
    private const int MfVersion = 0x0002_0070;
    private const uint MfStartupLite = 0x0000_0001;
    private const uint MftEnumFlagAll = 0x0000_003F;
    private const uint MftEnumFlagSortAndFilter = 0x0000_0040;
    private static readonly Guid VideoEncoderCategory = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid MediaTypeVideo = new("73646976-0000-0010-8000-00aa00389b71");
    private static readonly Guid VideoFormatNv12 = new("3231564e-0000-0010-8000-00aa00389b71");
    private static readonly Guid VideoFormatH264 = new("34363248-0000-0010-8000-00aa00389b71");

    /// <summary>
    /// Major type and subtype pair passed by reference to MFTEnumEx to filter on input and output
    /// formats.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MftRegisterTypeInfo
    {
        public Guid MajorType;
        public Guid Subtype;
    }

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(int version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFTEnumEx(Guid category, uint flags,
        in MftRegisterTypeInfo inputType, in MftRegisterTypeInfo outputType,
        out nint activates, out uint count);

    public static H264EncoderDiscoveryResult Probe()
    {
        if (!OperatingSystem.IsWindows())
            return new(false, 0, "MEDIA_FOUNDATION_PLATFORM_UNSUPPORTED");
        var startup = MFStartup(MfVersion, MfStartupLite);
        // Returning before the try means MFShutdown runs only after a successful startup.
        if (startup < 0)
            return new(false, 0, $"MEDIA_FOUNDATION_STARTUP_FAILED_{startup:X8}");
        var activates = nint.Zero;
        uint count = 0;
        try
        {
            var input = new MftRegisterTypeInfo
            {
                MajorType = MediaTypeVideo,
                Subtype = VideoFormatNv12,
            };
            var output = new MftRegisterTypeInfo
            {
                MajorType = MediaTypeVideo,
                Subtype = VideoFormatH264,
            };
            // The flags ask for every kind of encoder transform, sorted and filtered by Media
            // Foundation.
            var hr = MFTEnumEx(VideoEncoderCategory, MftEnumFlagAll | MftEnumFlagSortAndFilter,
                input, output, out activates, out count);

            // X8 prints the HRESULT as eight hex digits, so -1 becomes FFFFFFFF.
            if (hr < 0)
                return new(false, 0, $"H264_MFT_ENUM_FAILED_{hr:X8}");

            return count > 0
                ? new(true, checked((int)count), "H264_MFT_READY")
                : new(false, 0, "H264_MFT_NOT_FOUND");
        }
        finally
        {
            if (activates != nint.Zero)
            {
                // Each array slot holds one COM pointer, nint.Size bytes apart; empty slots are
                // skipped.
                for (var index = 0; index < count; index++)
                {
                    var unknown = Marshal.ReadIntPtr(activates, index * nint.Size);
                    if (unknown != nint.Zero)
                        Marshal.Release(unknown);
                }
                Marshal.FreeCoTaskMem(activates);
            }
            MFShutdown();
        }
    }
}
