using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

using System.Collections.Generic;
using System.Text.Json;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Configuration class to gather a product image JSON object for the provided IAttachedDevice.
    /// </summary>
    /// <param name="settingName">Setting name to use.</param>
    internal class ProductImagesSettingConfig(string settingName) : SettingConfigBase(settingName)
    {
        /// <inheritdoc/>
        public override Setting Get(string deviceId, IAttachedDevice device)
        {
            // Value carries the serialized ProductImages of the device properties as a JSON
            // string, so callers get it through the same string-valued Setting as other settings.
            return new Setting
            {
                Name = SettingName,
                Value = JsonSerializer.Serialize(device.Properties.ProductImages)
            };
        }

        /// <inheritdoc/>
        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings)
        {
            // Only the name is added; Value stays unset here and is filled by Get.
            existingSettings.Add(new Setting
            {
                Name = SettingName
            });
        }
    }
}
