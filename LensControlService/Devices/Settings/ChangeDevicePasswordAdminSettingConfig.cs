/*
 * Handles a write-only password setting, in which reads return only the setting name. A write
 * splits the compound value: the weakPassword flag goes to the device's Simple Password Value
 * setting, and the other entries are forwarded under the original name. Each write that has a
 * compound value reports its outcome as a DevicePasswordChangedReceived event on the shared
 * subscription. UpdateSettingList separately adds this setting to HID listings that already hold
 * Simple Password Value.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    internal class ChangeDevicePasswordAdminSettingConfig : SettingConfigBase
    {
        /// <summary>
        /// Receives the success or failure event after each attempted write in SetAsync.
        /// </summary>
        private readonly ISubscription subscription;
        private const string BooleanType = "boolean";
        private const string BoolType = "bool";
        private const string WeakPasswordSettingName = "weakPassword";

        public IDeviceOperations DeviceOperations { get; }

        internal ChangeDevicePasswordAdminSettingConfig(string settingName, IDeviceOperations deviceOperations, ISubscription subscription) : base(settingName)
        {
            DeviceOperations = deviceOperations;
            this.subscription = subscription;
        }

        /// <summary>
        /// Return a setting name without any additional processing
        /// </summary>
        /// <param name="deviceId"></param>
        /// <param name="device"></param>
        /// <returns></returns>
        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            return await Task.FromResult(new Setting { Name = SettingName });
        }

        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            if (device.DeviceType != Utilities.DeviceType.HID)
            {
                return;
            }

            //This just makes sure that HID (Manhattan 1.5) devices don't try to use the setting introduced in the XCS Setting Update project

            if (existingSettings.FirstOrDefault(x => x.Name == "Simple Password Value") == null)
            {
                return;
            }

            // Removing first leaves exactly one entry with this name; the added entry carries only
            // the name, so no current value is listed even when includesCurrentValues is true.
            existingSettings.RemoveAll(x => x.Name == SettingName);
            existingSettings.Add(new Setting { Name = SettingName });
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            try
            {
                if (data.SettingValueCompound == null)
                {
                    // A missing compound value counts as success, with no device call and no
                    // event.
                    return true;
                }
                
                // ToList gives a separate list, so removing the weakPassword entry leaves the
                // caller's collection untouched.
                var localCopyValuesCompound = data.SettingValueCompound.ToList();

                // The weakPassword entry's value, as a bool or as text that parses as one, decides
                // Simple Password Value; without the entry it is turned off.
                var weakPasswordTrueFromTeams = localCopyValuesCompound.FirstOrDefault(x => (x.Type == BooleanType || x.Type == BoolType) && x.Name == WeakPasswordSettingName);

                if (weakPasswordTrueFromTeams != null)
                {
                    localCopyValuesCompound.Remove(weakPasswordTrueFromTeams);
                }

                // This write comes first; if it throws, the second write is skipped and the catch
                // runs. Example: ValueBool null with Value "True" sends true, and no weakPassword
                // entry sends false.
                await DeviceOperations.SetSettingAsync(new DeviceSettingRequestData
                {
                    DeviceType = device.DeviceType,
                    Path = device.PrimaryConnectionBusDeviceId,
                    SettingName = "Simple Password Value",
                    SettingValue = weakPasswordTrueFromTeams?.ValueBool ?? (bool.TryParse(weakPasswordTrueFromTeams?.Value?.ToString(), out var weakPassword) && weakPassword)
                }, cancellationToken);

                // The with expression copies the request with only the compound replaced, so
                // weakPassword is not forwarded.
                await DeviceOperations.SetSettingAsync(data with { SettingValueCompound = localCopyValuesCompound }, cancellationToken);
                subscription.Publish(new DevicePasswordChangedReceived
                {
                    DeviceId = device.DeviceId,
                    Status = true
                });

                return true;
            }
            catch (Exception e)
            {
                // An exception from either write ends here; its message goes into ErrorDesc and
                // SetAsync returns false instead of rethrowing.
                subscription.Publish(new DevicePasswordChangedReceived
                {
                    DeviceId = device.DeviceId,
                    Status = false,
                    ErrorDesc = e.Message
                });
                return false;
            }
        }
    }
}
