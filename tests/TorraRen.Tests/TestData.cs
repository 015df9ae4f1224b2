using System.Runtime.CompilerServices;

namespace TorraRen.Tests;

/// <summary>Points the app's data root (the user's local application data) at a temp folder.</summary>
internal static class TestData
{
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "torraren-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void PointDataRootAtTemp()
    {
        Directory.CreateDirectory(Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Home);
    }
}
