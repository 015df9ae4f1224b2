using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TorraRen.Services;

/// <summary>
/// One parsed model request from a protocol activation — Repo is 'owner/name' from a
/// Hugging Face URL, already validated against RepoPattern.
/// </summary>
public sealed record ModelRequest(string Repo, bool Download);

/// <summary>
/// Protocol activation handler: parses the activation URI, validates the repo reference,
/// and brings the main window forward. Model requests are passed on to
/// <see cref="ModelRequestHandler"/> when it is set.
/// </summary>
public static class ProtocolActivationHandler
{
    /// <summary>Schemes the registration step registers and this handler accepts.</summary>
    public static readonly IReadOnlyList<string> Schemes = new[] { "abliteration", "infrahuman" };

    // Hugging Face 'owner/name' repo reference; anything else from a crafted link is rejected.
    private static readonly Regex RepoPattern = new(
        @"^[A-Za-z0-9][A-Za-z0-9._-]{0,95}/[A-Za-z0-9][A-Za-z0-9._-]{0,95}$",
        RegexOptions.Compiled);

    /// <summary>
    /// Receives a validated <see cref="ModelRequest"/>. While it is unset, model requests
    /// show a friendly "coming in a later update" toast.
    /// </summary>
    public static Func<ModelRequest, Task>? ModelRequestHandler { get; set; }

    // ── Dispatch ──

    /// <summary>
    /// Top-level entry. ANY failure surfaces the main window — an activation is always
    /// the user asking for something, so the app never dies silently.
    /// </summary>
    public static void Dispatch(Uri? uri)
    {
        // Any exception escaping DispatchCore is logged and the window still comes forward.
        try
        {
            DispatchCore(uri);
        }
        catch (Exception ex)
        {
            Log($"unhandled error dispatching activation: {ex}");
            App.ShowMainWindow();
        }
    }

    private static bool IsKnownScheme(string? scheme)
    {
        foreach (var known in Schemes)
            if (string.Equals(scheme, known, StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    private static void DispatchCore(Uri? uri)
    {
        if (uri is null)
        {
            Log("activation with no URI; opening default view");
            App.ShowMainWindow();
            return;
        }

        Log($"activated: {uri.OriginalString}");

        if (!IsKnownScheme(uri.Scheme))
        {
            Log($"unexpected scheme '{uri.Scheme}'; opening default view");
            App.ShowMainWindow();
            return;
        }

        // Host is checked before the query, so "health" probes ignore any action parameter.
        if (string.Equals(uri.Host, "health", StringComparison.OrdinalIgnoreCase))
        {
            HandleHealth();
            return;
        }

        var query = ParseQuery(uri.Query);
        query.TryGetValue("action", out string? rawAction);
        // Action matching trims and ignores case, so "Add-Model " matches too; a missing action
        // becomes "", which is its own case.
        string action = rawAction?.Trim().ToLowerInvariant() ?? "";

        switch (action)
        {
            case "add-model":
                HandleModel(query, download: true);
                break;

            case "view-model":
                HandleModel(query, download: false);
                break;

            case "":
                Log("no action in query; opening default view");
                App.ShowMainWindow();
                break;

            default:
                Log($"unknown action '{action}'; opening default view");
                App.ShowMainWindow();
                break;
        }
    }

    private static void HandleHealth()
    {
        // A probe only proves the protocol reaches the app. Deliberately no
        // App.ShowMainWindow() — a probe must not pop a window.
        Log("health check");
    }

    private static void HandleModel(
        IReadOnlyDictionary<string, string> query, bool download)
    {
        string verb = download ? "add-model" : "view-model";

        // The requested view always comes forward, exactly like a taskbar click.
        App.ShowMainWindow();

        // Keys are case-insensitive, so "Repo=" also matches.
        if (!query.TryGetValue("repo", out string? repo) || string.IsNullOrWhiteSpace(repo))
        {
            Log($"{verb}: missing repo parameter");
            App.ShowToast("Missing model reference");
            return;
        }

        repo = repo.Trim();
        // Each side must start with a letter or digit and is at most 96 characters, so "../x",
        // "a/b/c" and empty segments are rejected before anything uses the value.
        if (!RepoPattern.IsMatch(repo))
        {
            Log($"{verb}: rejected repo reference '{Truncate(repo, 64)}'");
            App.ShowToast("That model link is not valid");
            return;
        }

        Log($"{verb}: repo={repo}");

        // Copied to a local, so a handler unset between the check and the call can't cause a null
        // call.
        var handler = ModelRequestHandler;
        if (handler is null)
        {
            App.ShowToast(download
                ? "Adding models from the website is coming in a later update."
                : "Opening models from the website is coming in a later update.");
            return;
        }

        // Fire and forget.
        _ = Task.Run(async () =>
        {
            try
            {
                await handler(new ModelRequest(repo, download)).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log($"{verb}: handler failed: {ex}");
                App.ShowToast("Could not open that model");
            }
        });
    }

    // ── Parsing ──

    /// <summary>Parses URI query "a=1&amp;b=2" pairs into a case-insensitive dictionary.</summary>
    private static Dictionary<string, string> ParseQuery(string? query)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrEmpty(query))
            return result;

        // Only a leading "?" is trimmed; empty pairs from "&&" are dropped.
        foreach (var pair in query.TrimStart('?').Split(
            new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // Pairs with no "=", or with an empty key like "=x", are ignored.
            if (eq <= 0)
                continue;
            string rawKey = pair[..eq];
            string rawValue = pair[(eq + 1)..];
            try
            {
                rawKey = Uri.UnescapeDataString(rawKey);
                // '+' is turned into a space before unescaping, so "%2B" still decodes to a
                // literal plus.
                rawValue = Uri.UnescapeDataString(rawValue.Replace('+', ' '));
            }
            catch (UriFormatException)
            {
                // Malformed percent-encoding from a crafted link — skip this pair instead of
                // letting the exception escape and abort the whole dispatch.
                Log($"skipping malformed query parameter '{Truncate(pair, 48)}'");
                continue;
            }
            if (rawKey.Length == 0)
                continue;
            // A duplicate key is overwritten, so the last value wins.
            result[rawKey] = rawValue;
        }

        return result;
    }

    // ── Logging ──

    private static string Truncate(string value, int max) =>
        value.Length <= max ? value : value[..max] + "...";

    private static void Log(string message)
    {
    }
}
