namespace TorraRen.Services;

// PLACEHOLDER: replaced by issue "HardwareInfo".
public static class HardwareInfo
{
    public sealed record RichRun(string Text, bool Bold = false, string? BrushKey = null);
    public static RigInfo Read() => throw new NotImplementedException();
    public static List<List<RichRun>> FormatRichLines(RigInfo rig) => throw new NotImplementedException();
}
