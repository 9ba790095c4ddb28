using LensControlService.Events;
using System;

namespace CallControl.Events
{
    /// <summary>
    /// A plugin asks the app to choose its device from the service's device list.
    /// </summary>
    public class ActiveDeviceRequested : IEvent
    {
        public Guid PluginId { get; init; } = Guid.Empty;
    }
}
