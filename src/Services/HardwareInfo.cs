using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorraRen.Services;

/// <summary>
/// Reads this machine's hardware (for the rig card, the speed estimates and the bridge's /rig
/// payload) and words it as the four-line report HardwareCard draws.
/// </summary>
public static class HardwareInfo
{
    /// <summary>One piece of a report line; BrushKey names an App.xaml brush, null inherits the card's.</summary>
    public sealed record RichRun(string Text, bool Bold = false, string? BrushKey = null);

    private const string Muted = "AblMutedOnCardBrush";

    /// <summary>The display adapters' device class; each numbered subkey is one installed adapter.</summary>
    private const string DisplayClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Typical published model sizes in billions of parameters, largest first.</summary>
    private static readonly int[] TypicalSizesB = { 70, 32, 24, 14, 8, 3, 1 };

    [DllImport("kernel32.dll")]
    private static extern bool GetLogicalProcessorInformation(byte[]? buffer, ref uint returnLength);

    /// <summary>
    /// Each part is read on its own, so one that fails stays empty or zero instead of losing the
    /// rest. Memory bandwidth is not measured (0), so HardwareEstimator uses its default.
    /// </summary>
    public static RigInfo Read()
    {
        var cpu = Try(() => (Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0")
            ?.GetValue("ProcessorNameString") as string ?? "").Trim(), "");
        var (gpu, vramMb) = Try(ReadMainGpu, ("", 0L));
        bool integrated = IsIntegrated(gpu, vramMb);
        return new RigInfo(
            Try(() => (long)SystemInfo.TotalRamMb(), 0L),
            Try(() => (long)SystemInfo.FreeRamMb(), 0L),
            cpu,
            Try(CountPhysicalCores, 0),
            Environment.ProcessorCount,
            ShortCpuName(cpu),
            gpu,
            vramMb,
            integrated,
            // Same rule HardwareInspector.BuildGpu applies before reporting a GPU.
            !integrated && vramMb >= 2048,
            Try(() => new DriveInfo(AppPaths.ModelsDir).AvailableFreeSpace / (1024 * 1024), 0L));
    }

    /// <summary>
    /// Four lines: CPU, RAM, GPU, then the largest typical model that fits at Q4. The last line
    /// budgets free RAM only, because the bundled llama.cpp backend runs on the CPU.
    /// </summary>
    public static List<List<RichRun>> FormatRichLines(RigInfo rig)
    {
        var counts = rig.CpuCores > 0 ? $"{rig.CpuCores} cores / {rig.CpuThreads} threads" : $"{rig.CpuThreads} threads";
        List<RichRun> gpu = rig.GpuName.Length == 0 ? [new("GPU  "), new("no dedicated GPU", BrushKey: Muted)]
            : rig.IsIntegratedGpu ? [new("GPU  "), new(rig.GpuName, true), new(" · integrated graphics", BrushKey: Muted)]
            : [new("GPU  "), new(rig.GpuName, true), new(" · "), new($"{RigFormat.ToWholeGb(rig.GpuVramMb)} GB", true), new(" VRAM")];
        int fitsB = LargestFittingB(rig.RamFreeMb);
        List<RichRun> verdict = fitsB > 0
            ? [new("Runs models up to "), new($"~{fitsB}B parameters", true), new(" at Q4 in the free RAM")]
            : [new("Not enough free RAM for a local model right now", BrushKey: "AblCriticalBrush")];
        return
        [
            [new("CPU  "), new(rig.CpuShortName.Length > 0 ? rig.CpuShortName : "unknown", true), new(" · " + counts, BrushKey: Muted)],
            [new("RAM  "), new($"{RigFormat.ToWholeGb(rig.RamTotalMb)} GB", true), new(" total · "),
             new($"{RigFormat.ToWholeGb(rig.RamFreeMb)} GB", true), new(" free")],
            gpu,
            verdict,
        ];
    }

    /// <summary>
    /// Largest typical model whose Q4_K_M file plus KV and buffers fits in freeMb, by
    /// HardwareEstimator's own rules; 0 when not even the smallest fits.
    /// </summary>
    private static int LargestFittingB(long freeMb)
    {
        // Billions of parameters per GB of Q4_K_M file, so the bits per weight stay HardwareEstimator's.
        double bPerGb = HardwareEstimator.EstimateTotalParamsB(new GgufInfo(3, "", 0, 0, 0, FileSizeMb: 1024), "Q4_K_M");
        foreach (int b in TypicalSizesB)
        {
            var q4 = new GgufInfo(3, "", 0, 0, 0, FileSizeMb: (long)(b / bPerGb * 1024));
            if (HardwareEstimator.EstimateModelRamMb(q4, ContextEstimator.MinCtx) <= freeMb) return b;
        }
        return 0;
    }

    private static T Try<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch { return fallback; }
    }

    /// <summary>"Intel(R) Core(TM) i7-9700K CPU @ 3.60GHz" → "Intel Core i7-9700K".</summary>
    private static string ShortCpuName(string name) => Regex.Replace(
        Regex.Replace(name, @"\((R|TM)\)|\bCPU\b|\bwith .*|@.*|(\w+-Core )?Processor", "", RegexOptions.IgnoreCase),
        @"\s+", " ").Trim();

    /// <summary>
    /// Counts the RelationProcessorCore (0) entries. The byte array stands in for the native array
    /// (blittable, so pinned and filled in place); each entry is a pointer-sized mask, the 4-byte
    /// relationship and a 16-byte union aligned to 8.
    /// </summary>
    private static int CountPhysicalCores()
    {
        uint length = 0;
        GetLogicalProcessorInformation(null, ref length);
        var buffer = new byte[length];
        if (!GetLogicalProcessorInformation(buffer, ref length)) return 0;
        int entry = 2 * IntPtr.Size + 16, cores = 0;
        for (int i = 0; i + entry <= length; i += entry)
            if (BitConverter.ToInt32(buffer, i + IntPtr.Size) == 0) cores++;
        return cores;
    }

    /// <summary>
    /// The adapter with the most dedicated memory, so a discrete card wins over the integrated one
    /// and over memory-less adapters such as the basic display driver.
    /// </summary>
    private static (string Name, long VramMb) ReadMainGpu()
    {
        (string Name, long VramMb) best = ("", 0);
        using var adapters = Registry.LocalMachine.OpenSubKey(DisplayClassKey);
        if (adapters == null) return best;
        foreach (var sub in adapters.GetSubKeyNames())
        {
            // Only the numbered adapter keys; "Properties" is not one and refuses reading.
            if (!int.TryParse(sub, out _)) continue;
            using var key = adapters.OpenSubKey(sub);
            var name = (key?.GetValue("DriverDesc") as string ?? "").Trim();
            long bytes = MemoryBytes(key?.GetValue("HardwareInformation.qwMemorySize"));
            if (bytes <= 0) bytes = MemoryBytes(key?.GetValue("HardwareInformation.MemorySize"));
            if (name.Length > 0 && (best.Name.Length == 0 || bytes / (1024 * 1024) > best.VramMb))
                best = (name, bytes / (1024 * 1024));
        }
        return best;
    }

    /// <summary>
    /// Drivers store the size as a QWORD, a DWORD (which .NET returns signed, so 4 GB reads
    /// negative) or raw little-endian bytes.
    /// </summary>
    private static long MemoryBytes(object? value) => value switch
    {
        long q => q,
        int d => (uint)d,
        byte[] b when b.Length >= 8 => BitConverter.ToInt64(b),
        byte[] b when b.Length >= 4 => BitConverter.ToUInt32(b),
        _ => 0,
    };

    /// <summary>
    /// Integrated when it reports under 1 GB of its own memory, or by name: Intel UHD/Iris/HD
    /// Graphics, AMD "Radeon(TM) Graphics" and "Vega N Graphics" (no discrete model number).
    /// </summary>
    private static bool IsIntegrated(string name, long vramMb) => vramMb < 1024
        || Regex.IsMatch(name, @"Intel.*\b(UHD|Iris|HD)\b|Radeon(\(TM\))? Graphics|Vega \d+ Graphics", RegexOptions.IgnoreCase);
}
