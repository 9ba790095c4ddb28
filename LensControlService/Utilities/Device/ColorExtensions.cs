/*
 * Converts between color setting strings and the Color enum, and maps a color to the tag strings
 * it matches. Both conversions use the same lowercase constants, and GetMappedColors looks up a
 * fixed table keyed by the lowercase enum name.
 */
using LensControlService.Utilities.DeviceStructures;

namespace LensControlService.Utilities.Device;

public static class ColorExtensions
{
    public const string SETTING_NAME_COLOR = "COLOR";

    public const string BlackColorString = "black";
    public const string GreyColorString = "grey";
    public const string RedColorString = "red";
    public const string CarbonColorString = "carbon";
    public const string WhiteColorString = "white";
    public const string GreenColorString = "green";
    public const string EmptyColorString = "";

    public static Color? ToColorEnum(this string colorString)
    {
        // Null or empty text gives null; other text is lowered first, so Carbon gives
        // Color.Carbon, and unknown text such as blue throws ArgumentException.
        return string.IsNullOrEmpty(colorString)
            ? null
            : colorString?.ToLower() switch
            {
                BlackColorString => Color.Black,
                GreyColorString => Color.Grey,
                RedColorString => Color.Red,
                CarbonColorString => Color.Carbon,
                WhiteColorString => Color.White,
                GreenColorString => Color.Green,
                EmptyColorString => Color.Empty,
                _ => throw new ArgumentException($"Invalid color string: {colorString}")
            };
    }

    /// <summary>
    /// Tags each color also matches: grey gives silver and black, silver gives grey, black and
    /// carbon list each other, green adds black, and white and red match only themselves.
    /// </summary>
    private static readonly IDictionary<string, string[]> colorTagAssociations = new Dictionary<string, string[]>
    {
        { GreyColorString.ToLower(), new[] { "silver", BlackColorString.ToLower() } },

        { CarbonColorString.ToLower(), new[] { CarbonColorString.ToLower(), BlackColorString.ToLower() } },

        { BlackColorString.ToLower(), new[] { BlackColorString.ToLower(), CarbonColorString.ToLower() } },

        { "silver", new[] { GreyColorString.ToLower() } },

        { WhiteColorString.ToLower(), new[] { WhiteColorString.ToLower() } },
        { RedColorString.ToLower(), new[] { RedColorString.ToLower() } },

        { GreenColorString.ToLower(), new[] { GreenColorString.ToLower(), BlackColorString.ToLower() } }
    };

    public static string[] GetMappedColors(Color color)
    {
        // Color.Carbon lowers to carbon and gives [carbon, black]; a color with no entry, such as
        // Empty, gives an empty array, never null.
        var colorString = color.ToString().ToLower();
        return colorTagAssociations.TryGetValue(colorString, out var mappedColors) ? mappedColors : [];
    }

    public static string ToColorString(Color? color)
    {
        // A null color, Empty, or any value not listed gives the empty string.
        return color switch
        {
            Color.Black => BlackColorString,
            Color.Grey => GreyColorString,
            Color.Red => RedColorString,
            Color.Carbon => CarbonColorString,
            Color.White => WhiteColorString,
            Color.Green => GreenColorString,
            Color.Empty => EmptyColorString,
            _ => EmptyColorString
        };
    }
}
