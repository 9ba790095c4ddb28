/*
 * Watches Windows audio endpoints through an NAudio device enumerator. It hands out AudioDevice
 * wrappers for the default render and capture endpoints and for every active capture endpoint, and
 * relays default-device changes to registered listeners. The enumerator calls back into this
 * object, which implements IMMNotificationClient, from the moment the constructor registers it.
 * Listener registration and notification share watcherLock. Only default-device changes reach
 * listeners; the other callbacks just log.
 */
namespace CallControl.CallControlApp;

using CallControl.Plugins;

using Microsoft.Extensions.Logging;

using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

public class AudioDeviceWatcher : IAudioDeviceWatcher, IMMNotificationClient
{
    private readonly ILogger<AudioDeviceWatcher> logger;
    private readonly ILoggerFactory loggerFactory;
    private readonly object watcherLock = new();
    private readonly MMDeviceEnumerator devEnumerator = new();
    /// <summary>
    /// A plain list: registering the same listener twice makes it notified twice, and Remove takes
    /// out one occurrence.
    /// </summary>
    private readonly ICollection<IAudioDeviceWatcherListener> callListenerList = new List<IAudioDeviceWatcherListener>();

    public AudioDeviceWatcher(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
        this.logger = loggerFactory.CreateLogger<AudioDeviceWatcher>();

        // Registration happens here, so callbacks can arrive before any listener is registered;
        // those find an empty list.
        this.devEnumerator.RegisterEndpointNotificationCallback(this);

        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("AudioDeviceWatcher created successfully.");
        }
    }

    /// <summary>
    /// Each call returns a new AudioDevice, so two calls give distinct objects even for the same
    /// endpoint, which matters for AudioDevice's reference-based active-device check. Returns null
    /// when no device is returned or an exception is caught.
    /// </summary>
    public IDevice? GetDefaultAudioRenderDevice()
    {
        try
        {
            lock (watcherLock)
            {
                var device = this.devEnumerator.GetDefaultAudioEndpoint(
                    DataFlow.Render, Role.Multimedia);
                if (device is not null)
                {
                    return new AudioDevice(device, this.loggerFactory.CreateLogger<AudioDevice>());
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError("GetDefaultAudioRenderDevice() failed.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError("GetDefaultAudioRenderDevice() exception: {@ex}", ex);
            }
        }

        return null;
    }

    /// <summary>
    /// Same flow as GetDefaultAudioRenderDevice, but for the default capture endpoint.
    /// </summary>
    public IDevice? GetDefaultAudioCaptureDevice()
    {
        try
        {
            lock (watcherLock)
            {
                var device = this.devEnumerator.GetDefaultAudioEndpoint(
                    DataFlow.Capture, Role.Multimedia);
                if (device is not null)
                {
                    return new AudioDevice(device, this.loggerFactory.CreateLogger<AudioDevice>());
                }
                else
                {
                    if (this.logger.IsEnabled(LogLevel.Error))
                    {
                        this.logger.LogError("GetDefaultAudioCaptureDevice() failed.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError("GetDefaultAudioCaptureDevice() exception: {@ex}", ex);
            }
        }

        return null;
    }

    public void RegisterListener(IAudioDeviceWatcherListener listener)
    {
        try
        {
            lock (watcherLock)
            {
                this.callListenerList.Add(listener);
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError("RegisterListener() exception: {@ex}", ex);
            }
        }
    }

    public void UnregisterListener(IAudioDeviceWatcherListener listener)
    {
        try
        {
            lock (watcherLock)
            {
                this.callListenerList.Remove(listener);
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError("UnregisterListener() exception: {@ex}", ex);
            }
        }
    }

    /// <summary>
    /// Only endpoints in the Active state are included, and the enumeration runs without
    /// watcherLock. On an exception, the devices added so far are still returned, so the list can
    /// be partial or empty.
    /// </summary>
    public ICollection<IDevice> GetCaptureDeviceList()
    {
        var captureDeviceList = new List<IDevice>();

        try
        {
            var mmDeviceList = this.devEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active);
            foreach (var mmDevice in mmDeviceList)
            {
                captureDeviceList.Add(new AudioDevice(mmDevice, this.loggerFactory.CreateLogger<AudioDevice>()));
            }
        }
        catch (Exception ex)
        {
            if (this.logger.IsEnabled(LogLevel.Error))
            {
                this.logger.LogError("GetCaptureDeviceList() exception: {@ex}", ex);
            }
        }

        return captureDeviceList;
    }

    public void OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string deviceId, [MarshalAs(UnmanagedType.I4)] DeviceState newState)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("OnDeviceStateChanged(): deviceId: {@deviceId}, DeviceState: {@newState}", deviceId, newState);
        }
    }

    public void OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("OnDeviceAdded(): deviceId: {@pwstrDeviceId}", pwstrDeviceId);
        }
    }

    public void OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string deviceId)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("OnDeviceRemoved(): deviceId: {@deviceId}", deviceId);
        }
    }

    /// <summary>
    /// The role is not checked, so a notification for any role reaches the listeners. Listeners get
    /// no device ID and query the new default themselves.
    /// </summary>
    public void OnDefaultDeviceChanged(DataFlow flow, Role role, [MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
    {
        if (this.logger.IsEnabled(LogLevel.Information))
        {
            this.logger.LogInformation("OnDefaultDeviceChanged(): deviceId: {@defaultDeviceId}", defaultDeviceId);
        }

        if (flow == DataFlow.Render)
        {
            this.OnDefaultRenderChanged(defaultDeviceId);
        }
        else if (flow == DataFlow.Capture)
        {
            this.OnDefaultCaptureChanged(defaultDeviceId);
        }
    }

    public void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId, PropertyKey key)
    {
    }

    /// <summary>
    /// Listeners run on the notification thread while watcherLock is held. The lock is re-entrant,
    /// so a listener may call GetDefaultAudioRenderDevice from here. Registering or unregistering
    /// from inside the callback changes the list during enumeration and throws.
    /// </summary>
    private void OnDefaultRenderChanged([MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
    {
        lock (this.watcherLock)
        {
            foreach (var listener in this.callListenerList)
            {
                listener.OnDefaultAudioRenderChanged();
            }
        }
    }

    private void OnDefaultCaptureChanged([MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
    {
        lock (this.watcherLock)
        {
            foreach (var listener in callListenerList)
            {
                listener.OnDefaultAudioCaptureChanged();
            }
        }
    }
}
