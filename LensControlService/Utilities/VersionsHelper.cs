/*
 * Orders version strings such as "v1.10" and "1.9" for firmware and application checks.
 */
namespace LensControlService.Utilities;

public static class VersionsHelper
{
    /// <summary>
    /// Compares dotted versions part by part, numerically where both parts are numbers; a missing
    /// part counts as 0. Returns -1, 0 or 1.
    /// </summary>
    public static int Compare(string? first, string? second)
    {
        var firstParts = first.TrimPrecedingLetterVFromVersionString().Split('.');
        var secondParts = second.TrimPrecedingLetterVFromVersionString().Split('.');
        for (var i = 0; i < Math.Max(firstParts.Length, secondParts.Length); i++)
        {
            var firstPart = i < firstParts.Length ? firstParts[i].Trim() : "0";
            var secondPart = i < secondParts.Length ? secondParts[i].Trim() : "0";
            // "v1.10" against "1.9" compares 1 with 1, then 10 with 9 as numbers, giving 1; "1.0b"
            // against "1.0a" falls back to text and gives 1.
            var result = long.TryParse(firstPart, out var firstNumber) && long.TryParse(secondPart, out var secondNumber)
                ? firstNumber.CompareTo(secondNumber)
                : string.Compare(firstPart, secondPart, StringComparison.OrdinalIgnoreCase);
            if (result != 0)
                return Math.Sign(result);
        }

        return 0;
    }

    public static string TrimPrecedingLetterVFromVersionString(this string? version)
    {
        // TrimStart strips every leading v, so "vV2" gives "2"; null gives "", which compares
        // below "0" as text.
        return version?.Trim().TrimStart('v', 'V') ?? string.Empty;
    }
}
