using System;
using Microsoft.Win32;

namespace TorraRen.Services;

/// <summary>
/// "Start with Windows" via the per-user Run registry key (HKCU — no admin rights needed).
/// Uses the registry directly rather than Windows.ApplicationModel.StartupTask, which
/// requires an MSIX package identity this unpackaged build doesn't have.
/// </summary>
public static class StartupService
{
    /// <summary>
    /// Per-user Run key, read at each sign-in; writing under HKCU needs no elevation.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Changing this name orphans entries already written under the old one, which then keep
    /// launching the app.
    /// </summary>
    private const string ValueName = "Abliteration";

    /// <summary>Argument appended to the startup command line; App honors it by starting with the window hidden.</summary>
    public const string TrayArgument = "--tray";

    /// <summary>True if a non-empty startup entry exists.</summary>
    public static bool IsEnabled()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
            var value = key?.GetValue(ValueName) as string;
            return !string.IsNullOrEmpty(value);
        }
        catch
        {
            // Odd registry state (ACL, corrupted value type) — read as "off".
            return false;
        }
    }

    /// <returns>True if the registry change succeeded; false on any registry error.
    /// The toggle being on reflects what Windows was actually told, not what was asked.</returns>
    public static bool SetEnabled(bool enabled)
    {
        try
        {
            // Opens writable, creating the key if it is absent; null from both means nothing can
            // be written.
            using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
            if (key is null) return false;
            if (enabled)
            {
                var command = BuildCommandLine();
                if (command is null) return false;   // can't resolve our own exe — nothing safe to point Windows at
                key.SetValue(ValueName, command, RegistryValueKind.String);
            }
            else
            {
                // Missing value is not an error, so disabling twice still reports success.
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            }
            return true;
        }
        catch
        {
            // e.g. corrupted Run key value type, or AV/policy blocking the write
            return false;
        }
    }

    private static string? BuildCommandLine()
    {
        // Null means no trustworthy exe path — refuse rather than write a value
        // Windows could fail on at every login.
        var exe = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exe)) return null;
        // Quotes the path so a folder with spaces stays one argument; the tray flag follows
        // outside the quotes.
        return $"\"{exe}\" {TrayArgument}";
    }
}
