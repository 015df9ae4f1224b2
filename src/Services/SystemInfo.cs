using System.Runtime.InteropServices;

namespace TorraRen.Services;

/// <summary>
/// Best-effort physical-memory readout via kernel32's GlobalMemoryStatusEx.
/// On failure a fixed guess is returned (4 GB free, 8 GB total) rather than 0.
/// </summary>
public static class SystemInfo
{
    /// <summary>
    /// Field order and sizes must match the native layout the call fills; dwLength tells the API
    /// which size the caller passed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    public static ulong FreeRamMb()
    {
        // dwLength must be set before the call or GlobalMemoryStatusEx fails.
        var buffer = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        if (!GlobalMemoryStatusEx(ref buffer)) return 4096; // assume 4 GB on failure
        // Integer division truncates to whole MB, so 8589934591 bytes reports 8191.
        return buffer.ullAvailPhys / (1024 * 1024);
    }

    public static ulong TotalRamMb()
    {
        var buffer = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // Fallback stays above the free-memory fallback so free never exceeds total on failure.
        if (!GlobalMemoryStatusEx(ref buffer)) return 8192; // assume 8 GB on failure
        return buffer.ullTotalPhys / (1024 * 1024);
    }
}
