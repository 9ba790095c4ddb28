/*
 * Holds the mask strings and the list of names that SensitiveDataDestructuringPolicy treats as
 * sensitive when it logs.
 */
namespace LensControlService.Utilities.Logging
{
    public static class SensitiveDataProperties
    {
        public const string Mask = "******";
        public const string ShortMask = "***";

        /// <summary>
        /// The lookups in SensitiveDataDestructuringPolicy use OrdinalIgnoreCase, so entries that
        /// differ only in case, such as "jwt" and "JWT", match the same text. An entry containing
        /// spaces, such as "Login Password", matches a whole name exactly.
        /// </summary>
        public static readonly List<string> PropertiesToMask = new()
        {
          "jwt",
          "JWT",
          "jwtToken",
          "JWTToken",
          "password",
          "token",
          "Token",
          "clientsecret",
          "secret",
          "devicekey",
          "DeviceKey",
          "TokenToken",
          "tokentoken",
          "Old password",
          "New password",
          "DeviceKey",
          "ServerPublicKey",
          "secret",
          "Provision Server Password",
          "WiFi Password",
          "WiFi Client Cert Password",
          "Login Password"
        };
    }
}
