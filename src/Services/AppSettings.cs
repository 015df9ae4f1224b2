using System;
using System.IO;
using System.Text.Json;

namespace TorraRen.Services;

/// <summary>The user's settings, one JSON file in the data root.</summary>
public sealed class AppSettings
{
    /// <summary>"light", "dark", anything else follows the system.</summary>
    public string Theme { get; set; } = "system";

    public bool HardwareIntroShown { get; set; }

    /// <summary>CPU threads for the next model load; null means AUTO.</summary>
    public int? ThreadCount { get; set; }

    private static string FilePath => Path.Combine(AppPaths.Root, "settings.json");

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AppSettings Load()
    {
        try { return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new(); }
        catch { return new(); }
    }

    public void Save()
    {
        AppPaths.EnsureDirectories();
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }
}
