namespace LensControlService.DeviceLibraries;

/// <summary>
/// Makes debouncers whose settings are the named NotificationDebouncerSettings of the key.
/// </summary>
public interface ILibraryNotificationDebouncerFactory
{
    ILibraryNotificationDebouncer<T> Create<T>(string configKey) where T : notnull;
}

/// <summary>
/// Lets a notification through unless an equal one went through within the debounce interval.
/// </summary>
public interface ILibraryNotificationDebouncer<T> where T : notnull
{
    bool ShouldBeProcessed(T notification);
}
