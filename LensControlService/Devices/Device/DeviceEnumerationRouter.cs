/*
 * Sits between the bus library's device enumeration and its subscribers, and sorts attach and
 * detach subscribers by whether the handler's target object is an IDevice. Device handlers are
 * kept in lists guarded by reader-writer locks. Any other handler fills a single slot per event,
 * so a later subscription replaces the earlier one. When the library raises an event, each device
 * handler is tried in subscription order until one returns true, and only then is the single other
 * handler asked. Enumerated is passed straight through to the library.
 */
using LensControlService.DeviceLibraries;

namespace LensControlService.Devices.Device;

internal sealed class DeviceEnumerationRouter : IDeviceEnumeration, IDisposable
{
    private readonly IDeviceEnumeration valnenexBusLibrary;
    /// <summary>
    /// Handlers whose delegate target is an IDevice, in subscription order. They are changed only
    /// under attachedHandlersLock.
    /// </summary>
    private readonly List<Func<DeviceNotificationData, bool>> deviceAttachedHandlers = [];
    private readonly ReaderWriterLockSlim attachedHandlersLock = new();

    private readonly List<Func<DeviceNotificationData, bool>> deviceDetachedHandlers = [];
    private readonly ReaderWriterLockSlim detachedHandlersLock = new();

    public event Action<IEnumerable<DeviceNotificationData>>? Enumerated
    {
        add => valnenexBusLibrary.Enumerated += value;
        remove => valnenexBusLibrary.Enumerated -= value;
    }

    private Func<DeviceNotificationData, bool>? repositoryAttachedHandler;
    public event Func<DeviceNotificationData, bool>? Attached
    {
        add
        {
            if (value == null)
            {
                return;
            }

            // Delegate.Target is the instance the method is bound to, so only instance methods of
            // an IDevice go into the list.
            if (value.Target is IDevice)
            {
                attachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceAttachedHandlers.Add(value);
                }
                finally
                {
                    attachedHandlersLock.ExitWriteLock();
                }
                return;
            }

            // Any non-device handler, including a static method whose Target is null, overwrites
            // this one slot, and the previous handler is dropped.
            repositoryAttachedHandler = value;
        }
        remove
        {
            if (value == null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                attachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceAttachedHandlers.Remove(value);
                }
                finally
                {
                    attachedHandlersLock.ExitWriteLock();
                }
                return;
            }

            // Removal clears the slot whichever non-device delegate is passed, even one that was
            // never added.
            repositoryAttachedHandler = null;
        }
    }

    private Func<DeviceNotificationData, bool>? repositoryDetachedHandler;
    public event Func<DeviceNotificationData, bool>? Detached
    {
        add
        {
            if (value == null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                detachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceDetachedHandlers.Add(value);
                }
                finally
                {
                    detachedHandlersLock.ExitWriteLock();
                }
                return;
            }

            repositoryDetachedHandler = value;
        }
        remove
        {
            if (value == null)
            {
                return;
            }

            if (value.Target is IDevice)
            {
                detachedHandlersLock.EnterWriteLock();
                try
                {
                    deviceDetachedHandlers.Remove(value);
                }
                finally
                {
                    detachedHandlersLock.ExitWriteLock();
                }

                return;
            }

            repositoryDetachedHandler = null;
        }
    }

    /// <summary>
    /// Subscribes to the library at construction, so events are forwarded from then until Dispose
    /// unsubscribes.
    /// </summary>
    public DeviceEnumerationRouter(IDeviceEnumeration valnenexBusLibrary)
    {
        this.valnenexBusLibrary = valnenexBusLibrary;
        this.valnenexBusLibrary.Attached += OnAttached;
        this.valnenexBusLibrary.Detached += OnDetached;
    }

    public void Dispose()
    {
        valnenexBusLibrary.Attached -= OnAttached;
        valnenexBusLibrary.Detached -= OnDetached;

        attachedHandlersLock?.Dispose();
        detachedHandlersLock?.Dispose();
    }

    private bool OnAttached(DeviceNotificationData eventData)
    {
        return OnEvent(deviceAttachedHandlers, attachedHandlersLock, repositoryAttachedHandler, eventData);
    }

    private bool OnDetached(DeviceNotificationData eventData)
    {
        return OnEvent(deviceDetachedHandlers, detachedHandlersLock, repositoryDetachedHandler, eventData);
    }

    /// <summary>
    /// Shared by attach and detach. It returns true as soon as a device handler claims the
    /// notification, otherwise the other handler's result, or false when that slot is empty.
    /// </summary>
    private bool OnEvent(List<Func<DeviceNotificationData, bool>> devicesHandlers, ReaderWriterLockSlim handlersLock, Func<DeviceNotificationData, bool>? repositoryHandler, DeviceNotificationData eventData)
    {
        handlersLock.EnterReadLock();
        Func<DeviceNotificationData, bool>[] localCopyOfHandlers;
        try
        {
            // The handlers are snapshotted under the read lock and run after it is released, so a
            // handler that subscribes or unsubscribes during the call does not need the write lock
            // while the read lock is held.
            localCopyOfHandlers = devicesHandlers.ToArray();
        }
        finally
        {
            handlersLock.ExitReadLock();
        }

        // Example: with device handlers returning false then true, the second stops the loop and
        // the slot handler is never called.
        foreach (var handler in localCopyOfHandlers)
        {
            if (handler(eventData))
            {
                return true;
            }
        }

        return repositoryHandler?.Invoke(eventData) ?? false;
    }
}
