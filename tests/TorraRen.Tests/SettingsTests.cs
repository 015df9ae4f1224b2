/*
 * Checks that AppSettings saves to settings.json and reads back the same choices through Load, and
 * that a corrupt file gives the defaults instead of an error.
 */
using TorraRen.Services;
using Xunit;

namespace TorraRen.Tests;

[Collection("AppData")]
public class SettingsTests
{
    [Fact]
    public void SavedChoicesComeBackAndABrokenFileGivesTheDefaults()
    {
        // What Appearance and Hardware save, read back as the next start reads it.
        App.Settings.Theme = "dark";
        App.Settings.ThreadCount = 3;
        App.Settings.HardwareIntroShown = true;
        App.Settings.Save();
        var loaded = AppSettings.Load();
        Assert.Equal(("dark", 3, true), (loaded.Theme, loaded.ThreadCount, loaded.HardwareIntroShown));

        // Overwriting the file with bad JSON makes Load fall back to defaults: "system" theme, no
        // thread count, intro not shown.
        File.WriteAllText(Path.Combine(AppPaths.Root, "settings.json"), "{ not json");
        var defaults = AppSettings.Load();
        Assert.Equal(("system", null, false), (defaults.Theme, defaults.ThreadCount, defaults.HardwareIntroShown));
    }
}
