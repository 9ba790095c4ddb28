using System.Text.RegularExpressions;

namespace LensControlService.Utilities.Logging
{
    public static class DataMaskerHelper
    {
        private static readonly Regex jsonStringProperty = new("\"(?<name>[^\"]+)\"\\s*:\\s*\"(?<value>(?:[^\"\\\\]|\\\\.)*)\"", RegexOptions.Compiled);

        /// <summary>
        /// Keeps at most the first visibleCharacters of the token and masks the rest.
        /// </summary>
        public static string MaskAndTruncateToken(string token, int visibleCharacters = 5)
        {
            if (string.IsNullOrEmpty(token))
                return token;

            return token[..Math.Min(visibleCharacters, token.Length)] + SensitiveDataProperties.ShortMask;
        }

        /// <summary>
        /// Masks the values of the JSON string properties whose names are listed as sensitive.
        /// </summary>
        public static string MaskSensitiveData(string data)
        {
            if (string.IsNullOrEmpty(data))
                return data;

            return jsonStringProperty.Replace(data, match =>
                SensitiveDataProperties.PropertiesToMask.Contains(match.Groups["name"].Value, StringComparer.OrdinalIgnoreCase)
                    ? $"\"{match.Groups["name"].Value}\":\"{SensitiveDataProperties.Mask}\""
                    : match.Value);
        }
    }
}
