/*
 * Hands out debouncers that each keep their own record of when equal notifications last went
 * through. The interval is read from the named settings on every call, so a changed setting
 * applies from the next notification.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Options;

namespace LensControlService.DeviceLibraries;

public class LibraryNotificationDebouncerFactory : ILibraryNotificationDebouncerFactory
{
    private readonly IOptionsMonitor<NotificationDebouncerSettings> settings;

    public LibraryNotificationDebouncerFactory(IOptionsMonitor<NotificationDebouncerSettings> settings)
    {
        this.settings = settings;
    }

    public ILibraryNotificationDebouncer<T> Create<T>(string configKey) where T : notnull =>
        new LibraryNotificationDebouncer<T>(() => TimeSpan.FromMilliseconds(settings.Get(configKey).DebounceIntervalMilliseconds));

    private sealed class LibraryNotificationDebouncer<T>(Func<TimeSpan> interval) : ILibraryNotificationDebouncer<T> where T : notnull
    {
        private readonly ConcurrentDictionary<T, DateTime> lastProcessed = new();

        public bool ShouldBeProcessed(T notification)
        {
            var now = DateTime.UtcNow;
            var window = interval();
            foreach (var expired in lastProcessed.Where(entry => now - entry.Value >= window))
            {
                lastProcessed.TryRemove(expired);
            }

            // Entries at least one interval old were dropped above, so TryAdd succeeds only when
            // no recent equal entry remains. With 1000 ms, a notification passes at 0, is held
            // back at 500 (its entry is not refreshed), and passes again at 1000. A zero interval
            // drops every entry, so all pass.
            return lastProcessed.TryAdd(notification, now);
        }
    }
}
