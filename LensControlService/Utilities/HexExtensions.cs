using System.Globalization;

namespace LensControlService.Utilities;

/// <summary>
/// Vendor and product ids travel as hex strings such as "047F".
/// </summary>
public static class Int
{
    public static int? FromHexString(string? hex) =>
        int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : null;

    public static string ToHexString(this int value) => value.ToString("X4", CultureInfo.InvariantCulture);
}

public static class AppleDevices
{
    private const int AppleVendorId = 0x05AC;

    public static bool IsAppleDevice(int vendorId) => vendorId == AppleVendorId;
}

public static class Utilities
{
    /// <summary>
    /// Compares two jagged arrays element by element; two nulls are equal.
    /// </summary>
    public static bool NullableJaggedArrayEquals<T>(T[][]? first, T[][]? second)
    {
        if (first == null || second == null)
        {
            return first == second;
        }

        return first.Length == second.Length && first.Zip(second).All(rows => rows.First.SequenceEqual(rows.Second));
    }
}
