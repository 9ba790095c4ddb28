/*
 * Holds one firmware version string per device component, each empty until set, and IsEmpty tells
 * whether none of them is known. The properties are init-only, so a changed set of versions is
 * made with a with-expression.
 */
namespace LensControlService.Utilities;

/// <summary>
/// The firmware versions of a device's components; an unknown component's version is empty.
/// </summary>
public record FirmwareComponentsVersions
{
    public string Usb { get; init; } = string.Empty;
    public string Base { get; init; } = string.Empty;
    public string Tuning { get; init; } = string.Empty;
    public string Pic { get; init; } = string.Empty;
    public string Camera { get; init; } = string.Empty;
    public string Headset { get; init; } = string.Empty;
    public string HeadsetLanguage { get; init; } = string.Empty;
    public string Bluetooth { get; init; } = string.Empty;
    public string Bc5 { get; init; } = string.Empty;
    public string Bc05 { get; init; } = string.Empty;
    public string Language { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Hdv { get; init; } = string.Empty;
    public string Dcx { get; init; } = string.Empty;
    public string DiskPartition { get; init; } = string.Empty;
    public string Bootloader { get; init; } = string.Empty;
    public string AuxProc { get; init; } = string.Empty;
    public string TuningPackage { get; init; } = string.Empty;
    public string InternalDeviceUsb { get; init; } = string.Empty;
    public string HpVersion { get; init; } = string.Empty;
    public string SetId { get; init; } = string.Empty;
    public string ReleaseNotesUrl { get; init; } = string.Empty;

    /// <summary>
    /// Reflection reads every public property, ReleaseNotesUrl included, so a record with only that
    /// set is not empty. A property that isn't a string gives null through as, and so always counts
    /// as empty. With only Base set to "1.2", IsEmpty returns false.
    /// </summary>
    public bool IsEmpty() => GetType().GetProperties().All(property => string.IsNullOrEmpty(property.GetValue(this) as string));
}
