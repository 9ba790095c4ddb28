/*
 * Converts an ear cushion tag value to the EarCushionType enum.
 */
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.Utilities.Device;

public static class EarCushionTypeExtensions
{
    public const string EAR_CUSHION_TYPE_ON_EAR = "ONEAR";
    public const string EAR_CUSHION_TYPE_OVER_EAR = "OVEREAR";
    public const string EAR_CUSHION_TYPE_NONE = "NONE";

    public const string TAG_KEY_EAR_CUSHION_TYPE = "EAR_CUSHION_TYPE";

    public static EarCushionType? ToEarCushionType(this string value)
    {
        // Matching is exact and case-sensitive: only ONEAR and OVEREAR give their types, while
        // NONE, onear, null or anything else gives None, so the result is never null.
        return value switch
        {
            EAR_CUSHION_TYPE_ON_EAR => EarCushionType.OnEar,
            EAR_CUSHION_TYPE_OVER_EAR => EarCushionType.OverEar,
            _ => EarCushionType.None
        };
    }
}
