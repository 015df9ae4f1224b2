using System;
using System.IO;

namespace TorraRen.Services;

/// <summary>
/// Where the app keeps its data: a folder in the user's local application data, with the models,
/// their manifest, the chat database, the settings and models.log.
/// </summary>
public static class AppPaths
{
    public static string Root =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Abliteration");

    public static string ModelsDir => Path.Combine(Root, "Models");

    /// <summary>Lives beside the models; ModelFolderWatcher ignores it there.</summary>
    public static string ManifestPath => Path.Combine(ModelsDir, "manifest.json");

    public static string DbPath => Path.Combine(Root, "chats.db");

    public static void EnsureDirectories() => Directory.CreateDirectory(ModelsDir);
}
