namespace LensControlService.Utilities;

/// <summary>
/// Outcome of a Bluetooth pairing; Unknown while it runs.
/// </summary>
public enum PairingResultStatus
{
    Unknown,
    Success,
    Failed
}
