namespace TorraRen.Services
{
    /// <summary>
    /// RigInfo immutable record — passed explicitly to estimation methods.
    /// Keeps HardwareEstimator pure and static (no instance state needed).
    /// </summary>
    public record RigInfo(
        long   RamTotalMb,
        long   RamFreeMb,
        string CpuName,
        int    CpuCores,
        int    CpuThreads,
        string CpuShortName,
        string GpuName,
        long   GpuVramMb,
        bool   IsIntegratedGpu,
        bool   IsUsableForInference,
        long   DiskFreeMb,
        double MemBandwidthGBps = 0);
}
