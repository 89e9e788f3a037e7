/*
 * Checks whether the native WebRTC library in a directory can be loaded by this process and
 * exposes every function the code needs, returning a ready flag and a status code. Processes that
 * are not on Windows x64 are rejected first, then the library file's presence is checked. Next the
 * DLLs are loaded in dependency order, and each required export is looked up in the last one
 * loaded. All loaded handles are freed on the way out, so the probe leaves nothing loaded.
 */
using System.Runtime.InteropServices;

namespace MiroRix.Infrastructure.Media;

public sealed record NativeWebRtcAbiResult(bool Ready, string Code, string? Version = null);

public static class NativeWebRtcAbiProbe
{
    private static readonly string[] RequiredExports =
    [
        "rtcCreatePeerConnection", "rtcDeletePeerConnection",
        "rtcSetLocalDescriptionCallback", "rtcSetLocalCandidateCallback",
        "rtcSetRemoteDescription", "rtcAddRemoteCandidate",
        "rtcAddTrackEx", "rtcSetH264Packetizer", "rtcSetOpusPacketizer",
        "rtcSendMessage"
    ];

    public static NativeWebRtcAbiResult Probe(string nativeDirectory)
    {
        if (!OperatingSystem.IsWindows() || RuntimeInformation.ProcessArchitecture != Architecture.X64)
            return new NativeWebRtcAbiResult(false, "NATIVE_WEBRTC_PLATFORM_UNSUPPORTED");
        if (!File.Exists(Path.Combine(nativeDirectory, "libdatachannel.dll")))
            return new NativeWebRtcAbiResult(false, "NATIVE_WEBRTC_BINARY_MISSING");
        var handles = new Stack<nint>();
        try
        {
            // Dependencies load before libdatachannel.dll so it can resolve them, and the first
            // failure names that DLL in the code, e.g. NATIVE_WEBRTC_LOAD_FAILED_LIBUNWIND for
            // libunwind.dll.
            foreach (var dll in new[] { "libunwind.dll", "libc++.dll", "libdatachannel.dll" })
            {
                if (!NativeLibrary.TryLoad(Path.Combine(nativeDirectory, dll), out var handle))
                    return new NativeWebRtcAbiResult(false, $"NATIVE_WEBRTC_LOAD_FAILED_{Path.GetFileNameWithoutExtension(dll).ToUpperInvariant()}");
                handles.Push(handle);
            }
            // The stack top is the last handle pushed, which is libdatachannel.dll.
            var library = handles.Peek();
            foreach (var export in RequiredExports)
                if (!NativeLibrary.TryGetExport(library, export, out _))
                    return new NativeWebRtcAbiResult(false, $"NATIVE_WEBRTC_EXPORT_MISSING_{export.ToUpperInvariant()}");
            return new NativeWebRtcAbiResult(true, "NATIVE_WEBRTC_ABI_READY");
        }
        catch (BadImageFormatException)
        {
            return new NativeWebRtcAbiResult(false, "NATIVE_WEBRTC_ARCHITECTURE_MISMATCH");
        }
        finally
        {
            while (handles.TryPop(out var handle)) NativeLibrary.Free(handle);
        }
    }
}
