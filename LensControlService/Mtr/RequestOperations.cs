/*
 * Operation names placed in the Request field of outgoing messages.
 */
namespace LensControlService.Mtr;

public static class RequestOperations
{
    public const string Register = nameof(Register);
    /// <summary>
    /// Unlike the other constants, its value differs in case from its name.
    /// </summary>
    public const string GetDeviceId = "GetDeviceID";
    public const string Subscribe = nameof(Subscribe);
    public const string Unsubscribe = nameof(Unsubscribe);
    public const string Ping = nameof(Ping);
    public const string FlushLogs = nameof(FlushLogs);
}
