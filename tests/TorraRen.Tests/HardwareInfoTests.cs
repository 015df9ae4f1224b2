/*
 * Checks that HardwareInfo.FormatRichLines turns a RigInfo into four styled lines, in the order
 * CPU, memory, GPU and model advice. The tests read each line by joining its runs' text, and look
 * up a run's brush key to see its styling.
 */
using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

public class HardwareInfoTests
{
    /// <summary>
    /// A line is a list of runs, each with its own text and brush, so a phrase can cross run
    /// boundaries; joining them first lets Contains match the whole phrase.
    /// </summary>
    private static string Text(List<HardwareInfo.RichRun> line) => string.Concat(line.Select(r => r.Text));

    [Fact]
    public void DiscreteRigReportsGpuAndAModelSize()
    {
        var rig = new RigInfo(32768, 20480, "AMD Ryzen 7 5800X 8-Core Processor", 8, 16, "AMD Ryzen 7 5800X",
            "NVIDIA GeForce RTX 4070", 12282, false, true, 500_000);
        var lines = HardwareInfo.FormatRichLines(rig);
        Assert.Equal(4, lines.Count);
        Assert.Contains("AMD Ryzen 7 5800X", Text(lines[0]));
        Assert.Contains("8 cores / 16 threads", Text(lines[0]));
        // The megabyte figures 32768 and 20480 show up rounded to whole gigabytes, as 32 GB and 20
        // GB.
        Assert.Contains("32 GB", Text(lines[1]));
        Assert.Contains("20 GB", Text(lines[1]));
        Assert.Contains("RTX 4070", Text(lines[2]));
        Assert.Contains("12 GB", Text(lines[2]));
        Assert.Contains("~24B", Text(lines[3]));
    }

    [Fact]
    public void LowRamIntegratedRigGetsAWarning()
    {
        var rig = new RigInfo(4096, 1500, "Intel(R) Celeron(R) N4020 CPU @ 1.10GHz", 2, 2, "Intel Celeron N4020",
            "Intel(R) UHD Graphics 600", 128, true, false, 20_000);
        var lines = HardwareInfo.FormatRichLines(rig);
        Assert.Equal(4, lines.Count);
        Assert.Contains("integrated graphics", Text(lines[2]));
        // The warning shows up as a run styled with the critical brush on the fourth line, so the
        // check looks at brush keys rather than at text.
        Assert.Contains(lines[3], r => r.BrushKey == "AblCriticalBrush");
    }
}
