using System.Management;

namespace LensControlService.Utilities.Wrappers.EventWatcher;

/// <summary>
/// A WMI event watcher, behind an interface that tests can replace.
/// </summary>
public interface IManagementEventWatcher : IDisposable
{
    event EventHandler<ManagementEventArgs> EventArrived;
    void Start();
    void Stop();
}

/// <summary>
/// A WMI object carried by an event; a property reads as its text, or as the embedded object it holds.
/// </summary>
public interface IManagementBaseObject
{
    string GetPropertyValue(string propertyName);
    IManagementBaseObject GetPropertyBaseObject(string propertyName);
}

public class ManagementEventArgs(IManagementBaseObject managementBaseObject) : EventArgs
{
    public IManagementBaseObject ManagementBaseObject { get; } = managementBaseObject;
}

/// <summary>
/// Raises EventArrived with the event's NewEvent object for each event of the wrapped watcher.
/// </summary>
public class ManagementEventWatcherWrapper : IManagementEventWatcher
{
    private readonly ManagementEventWatcher watcher;

    public event EventHandler<ManagementEventArgs> EventArrived;

    public ManagementEventWatcherWrapper(ManagementEventWatcher watcher)
    {
        this.watcher = watcher;
        watcher.EventArrived += (_, e) => EventArrived?.Invoke(this, new ManagementEventArgs(new ManagementBaseObjectWrapper(e.NewEvent)));
    }

    public void Start() => watcher.Start();

    public void Stop() => watcher.Stop();

    public void Dispose() => watcher.Dispose();
}

public class ManagementBaseObjectWrapper(ManagementBaseObject managementBaseObject) : IManagementBaseObject
{
    public string GetPropertyValue(string propertyName) => managementBaseObject[propertyName]?.ToString();

    public IManagementBaseObject GetPropertyBaseObject(string propertyName) => new ManagementBaseObjectWrapper((ManagementBaseObject)managementBaseObject[propertyName]);
}
