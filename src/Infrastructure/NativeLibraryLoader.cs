using System.Runtime.InteropServices;

namespace LightGbmMcpServer.Infrastructure;

/// <summary>
/// Loads the lightgbm_bridge library that NativeLightGbmEngine imports, once per process, and
/// reports the bridge's ABI stamp and build description.
/// </summary>
internal static class NativeLibraryLoader
{
    private static readonly Lazy<nint> _bridge = new(() =>
        NativeLibrary.Load("lightgbm_bridge", typeof(NativeLibraryLoader).Assembly, null));

    public static uint BridgeAbiStamp { get; private set; }

    public static string BridgeBuildInfo { get; private set; } = "<unknown>";

    /// <summary>
    /// Throws DllNotFoundException when the bridge, or the lib_lightgbm it links against, cannot be found.
    /// </summary>
    public static unsafe void EnsureInitialized()
    {
        var handle = _bridge.Value;
        if (NativeLibrary.TryGetExport(handle, "lgbm_abi_stamp", out var stamp))
        {
            BridgeAbiStamp = ((delegate* unmanaged<uint>)stamp)();
        }

        if (NativeLibrary.TryGetExport(handle, "lgbm_build_info", out var info))
        {
            BridgeBuildInfo = Marshal.PtrToStringAnsi(((delegate* unmanaged<nint>)info)()) ?? BridgeBuildInfo;
        }
    }
}
