namespace LensControlService.Utilities.DeviceStructures;

/// <summary>
/// Device colors, as ColorExtensions names them.
/// </summary>
public enum Color
{
    Empty,
    Black,
    Grey,
    Red,
    Carbon,
    White,
    Green
}
