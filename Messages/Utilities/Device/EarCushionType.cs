namespace LensControlService.Utilities.Device;

/// <summary>
/// Ear cushion types, as EarCushionTypeExtensions names them.
/// </summary>
public enum EarCushionType
{
    None,
    OnEar,
    OverEar
}
