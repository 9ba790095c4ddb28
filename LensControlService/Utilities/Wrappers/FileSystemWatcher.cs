/*
 * Wraps System.IO.FileSystemWatcher behind an interface. Each property and event accessor forwards
 * straight to one inner watcher, so this class keeps no state of its own.
 */
namespace LensControlService.Utilities.Wrappers;

/// <summary>
/// Watches a folder for file changes.
/// </summary>
public interface IFileSystemWatcher
{
    string Path { get; set; }
    string Filter { get; set; }
    NotifyFilters NotifyFilter { get; set; }
    /// <summary>
    /// Events are raised only after this is set to true, so Path, Filter and NotifyFilter are set
    /// first.
    /// </summary>
    bool EnableRaisingEvents { get; set; }
    event FileSystemEventHandler Created;
    event FileSystemEventHandler Changed;
    event ErrorEventHandler Error;
}

public class FileSystemWatcher : IFileSystemWatcher, IDisposable
{
    private readonly System.IO.FileSystemWatcher watcher = new();

    public string Path { get => watcher.Path; set => watcher.Path = value; }
    public string Filter { get => watcher.Filter; set => watcher.Filter = value; }
    public NotifyFilters NotifyFilter { get => watcher.NotifyFilter; set => watcher.NotifyFilter = value; }
    public bool EnableRaisingEvents { get => watcher.EnableRaisingEvents; set => watcher.EnableRaisingEvents = value; }

    /// <summary>
    /// Handlers attach to the inner watcher, so the sender they receive is the System.IO watcher,
    /// not this wrapper.
    /// </summary>
    public event FileSystemEventHandler Created { add => watcher.Created += value; remove => watcher.Created -= value; }
    public event FileSystemEventHandler Changed { add => watcher.Changed += value; remove => watcher.Changed -= value; }
    public event ErrorEventHandler Error { add => watcher.Error += value; remove => watcher.Error -= value; }

    /// <summary>
    /// IFileSystemWatcher does not extend IDisposable, so code holding only the interface cannot
    /// dispose the watcher.
    /// </summary>
    public void Dispose() => watcher.Dispose();
}
