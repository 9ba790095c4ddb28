/*
 * Looks up "Bluetooth Remote" in the GraphQL device catalog and returns its first product image
 * URL as a Setting. It ignores both deviceId and device.
 */
using System.Linq;
using LensControlService.CloudConnectivity.GraphQl;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// The setting configuration for the Bluetooth Remote image setting.
/// </summary>
internal class BluetoothRemoteDeviceImageConfig : SettingConfigBase
{
    private readonly IGraphQlQuery graphQlQuery;

    public BluetoothRemoteDeviceImageConfig(string settingName, IGraphQlQuery graphQlQuery) : base(settingName)
    {
        this.graphQlQuery = graphQlQuery;
    }

    public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
    {
        var deviceImageUrlCatalog =
            await graphQlQuery.GetDeviceCatalogDataAsync("Bluetooth Remote", CancellationToken.None);
        // Any missing level of the catalog, the product or the image list ends the call with null.
        if (deviceImageUrlCatalog?.HardwareProduct?.ProductImages is null)
        {
            return null;
        }

        // Only the first edge is used, and an empty list gives null.
        var deviceImage = deviceImageUrlCatalog.HardwareProduct.ProductImages.Edges.FirstOrDefault();
        if (deviceImage is null)
        {
            return null;
        }

        // When Node is null the setting is still returned, with null Value and ValueString.
        return new Setting { Name = SettingName, Value = deviceImage.Node?.Url, ValueString = deviceImage.Node?.Url };
    }
}
