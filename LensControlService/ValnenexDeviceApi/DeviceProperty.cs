namespace LensControlService.ValnenexDeviceApi;

/// <summary>
/// The device properties read through the device library. Callers spell some of them two ways;
/// those names share one value.
/// </summary>
public enum DeviceProperty
{
    ProductId,
    VendorId,
    ProductName,
    HidDeviceName = ProductName,
    ManufacturerName,
    SerialNumberGenes,
    SerialNumber = SerialNumberGenes,
    SerialNumberTattoo,
    TattooSerialNumber = SerialNumberTattoo,
    BuildCode,
    VersionNumber,
    VersionNumberString = VersionNumber,
    BladeRunnerAddress,
    DRDFU = BladeRunnerAddress,
    ParentId,
    FirmwareComponentsVersions,
    FirmwareVersionsComponents = FirmwareComponentsVersions,
    DeviceState,
    DeviceType,
    HIDGenericDeviceType = DeviceType,
    FirmwareVersion,
    DeviceFamilyVersionNumber = FirmwareVersion
}
