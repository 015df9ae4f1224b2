/*
 * Raises Changed once activity in a model folder has paused. Every relevant watcher event, and
 * every watcher error, restarts a one-shot 750 ms timer, so a burst of events during a copy
 * produces a single notification. Changed fires on a thread-pool timer thread, so handlers must
 * marshal to the UI themselves.
 */
using System;
using System.IO;
using System.Threading;

namespace TorraRen.Services;

public sealed class ModelFolderWatcher : IDisposable
{
    private static readonly TimeSpan Settle = TimeSpan.FromMilliseconds(750);

    private readonly FileSystemWatcher _watcher;
    private readonly Timer _debounce;

    public event Action? Changed;

    public ModelFolderWatcher(string folder)
    {
        // Created before the watcher is enabled, so Kick always has a timer; infinite due time and
        // period leave it idle until the first event.
        _debounce = new Timer(_ => Changed?.Invoke(), null, Timeout.Infinite, Timeout.Infinite);
        _watcher = new FileSystemWatcher(folder)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024,
        };
        _watcher.Created += OnEvent;
        _watcher.Deleted += OnEvent;
        _watcher.Changed += OnEvent;
        _watcher.Renamed += OnRenamed;
        // Errors such as a buffer overflow can drop events, so they also trigger a notification.
        _watcher.Error   += (_, _) => Kick();
        _watcher.EnableRaisingEvents = true;
    }

    private void OnEvent(object sender, FileSystemEventArgs e)
    {
        if (Relevant(e.FullPath)) Kick();
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // Both names are checked, so renaming a file away from .gguf still counts.
        if (Relevant(e.FullPath) || Relevant(e.OldFullPath)) Kick();
    }

    private static bool Relevant(string path)
    {
        // Accepts .gguf paths and paths with no extension, such as subfolder names.
        if (path.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)) return true;
        return !System.IO.Path.HasExtension(path)
            && !System.IO.Path.GetFileName(path).Equals("manifest.json", StringComparison.OrdinalIgnoreCase);
    }

    private void Kick()
    {
        // Each call pushes the due time back, so Changed fires only 750 ms after the last event.
        _debounce.Change(Settle, Timeout.InfiniteTimeSpan);
    }

    public void Dispose()
    {
        _watcher.EnableRaisingEvents = false;
        _watcher.Dispose();
        _debounce.Dispose();
    }
}
