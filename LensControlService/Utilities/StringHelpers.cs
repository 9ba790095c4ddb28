using System.Globalization;

namespace LensControlService.Utilities;

/// <summary>
/// Short random ids that tie log lines and subscriptions together.
/// </summary>
public static class Identifier
{
    private const string Characters = "abcdefghijklmnopqrstuvwxyz0123456789";

    public static string New(int length) =>
        new(Enumerable.Range(0, length).Select(_ => Characters[Random.Shared.Next(Characters.Length)]).ToArray());
}

public static class StringExtensions
{
    /// <summary>
    /// True for a missing version and for one that is all zeros, such as "0" or "0.0".
    /// </summary>
    public static bool IsEmptyOrZero(this string? value) =>
        string.IsNullOrWhiteSpace(value) || value.Trim().All(c => c == '0' || c == '.');
}

public static class MacAddressHelpers
{
    /// <summary>
    /// The address before the given one, in the same notation: "00:11:22:33:44:00" gives
    /// "00:11:22:33:43:FF".
    /// </summary>
    public static string SubtractOneFromMacAddress(string macAddress)
    {
        var separator = macAddress.FirstOrDefault(c => !Uri.IsHexDigit(c));
        var hex = new string(macAddress.Where(Uri.IsHexDigit).ToArray());
        var value = (ulong.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture) - 1) & ((1UL << (hex.Length * 4)) - 1);
        var digits = value.ToString("X" + hex.Length, CultureInfo.InvariantCulture);
        return separator == default
            ? digits
            : string.Join(separator, Enumerable.Range(0, digits.Length / 2).Select(i => digits.Substring(i * 2, 2)));
    }
}
