/*
 * Holds the current device and raises events so listeners can rerender on changes and react when
 * the service connection drops; the constructor gives the initial device its image path.
 */
using System;
using Microsoft.Extensions.Logging;
using ValviFen.Resources;

namespace ValviFen.Data
{
    public delegate void ModelUpdated();

    public class DataModel
    {
        public event Action ServiceDisconnected;

        public event ModelUpdated OnUpdated;

        private ILogger<DataModel> Logger { get; set; }

        public Device Device { get; set; } = new Device();

        public DataModel(ILogger<DataModel> logger, IResourcesManager resourcesManager)
        {
            Logger = logger;
            Device.PathToImage = resourcesManager.GetDeviceImageFilePath(default(int?));
        }

        public void Updated()
        {
            OnUpdated?.Invoke();
        }

        public void ServiceDisconnectedEventHandler()
        {
            // The device is replaced before ServiceDisconnected fires, so handlers already see a
            // fresh Device whose string fields are empty.
            Device = new Device();
            ServiceDisconnected?.Invoke();
        }
    }
}
