/*
 * Event payloads implementing IEvent: one announces a device chosen for a plugin, the other a
 * plugin's connection and enabled flags; unset properties default to empty or false.
 */
using CallControl.CallControlApp;
using LensControlService.Events;
using System;

namespace CallControl.Events
{
    public class ActiveDeviceSelected : IEvent
    {
        public Guid PluginId { get; init; } = Guid.Empty;
        public string DeviceName { get; init; } = string.Empty;
        public string DeviceId { get; init; } = string.Empty;
    }
    public class PluginStatusChanged : IEvent
    {
        public Guid PluginId { get; init; } = Guid.Empty;
        public bool IsConnected { get; init; } = false;
        public bool IsEnabled { get; init; } = false;
    }
}
