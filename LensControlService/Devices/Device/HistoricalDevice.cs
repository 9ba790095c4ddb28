using LensControlService.Utilities;

namespace LensControlService.Devices.Device;

/// <summary>
/// Historical device.
/// </summary>
internal class HistoricalDevice : IDevice
{
    private readonly bool includeAllDevices;

    private readonly DeviceState storedState;

    /// <summary>
    /// Initializes a new instance of the <see cref="HistoricalDevice"/> class.
    /// </summary>
    /// <param name="deviceData">Device details.</param>
    /// <param name="includeAllDevices">Whether to include all historical devices states.</param>
    public HistoricalDevice(DeviceData deviceData, bool includeAllDevices)
    {
        this.includeAllDevices = includeAllDevices;
        this.storedState = deviceData.State;

        this.DeviceId = deviceData.DeviceId;
        // A copy of the data is taken with State forced to Historical and Attached forced to
        // false, whatever the stored state was. Active reads the stored state, kept before the
        // copy is taken.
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
    public bool Active => this.storedState != DeviceState.Detaching &&
                          (this.includeAllDevices || this.storedState != DeviceState.Removed) &&
                          this.storedState != DeviceState.ConnectedBlocked &&
                          !string.IsNullOrWhiteSpace(this.Properties.DeviceId);
}
