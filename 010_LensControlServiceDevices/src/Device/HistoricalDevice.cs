using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

/// <summary>
/// Historical device.
/// </summary>
internal class HistoricalDevice : IDevice
{
    private readonly bool includeAllDevices;

    /// <summary>
    /// Initializes a new instance of the <see cref="HistoricalDevice"/> class.
    /// </summary>
    /// <param name="deviceData">Device details.</param>
    /// <param name="includeAllDevices">Whether to include all historical devices states.</param>
    public HistoricalDevice(DeviceData deviceData, bool includeAllDevices)
    {
        this.includeAllDevices = includeAllDevices;

        this.DeviceId = deviceData.DeviceId;
        // A copy of the data is taken with State forced to Historical and Attached forced to
        // false, whatever the stored state was. So Active here depends only on the device id not
        // being blank.
        this.Properties = deviceData with
                          {
                              State = DeviceState.Historical,
                              Attached = false,
                          };
    }

    /// <inheritdoc/>
    public string DeviceId { get; }

    /// <inheritdoc/>
    public DeviceData Properties { get; }

    /// <inheritdoc/>
    public bool Active => this.Properties.State != DeviceState.Detaching &&
                          (this.includeAllDevices || this.Properties.State != DeviceState.Removed) &&
                          this.Properties.State != DeviceState.ConnectedBlocked &&
                          !string.IsNullOrWhiteSpace(this.Properties.DeviceId);
}
