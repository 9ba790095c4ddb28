using System;
using System.Linq;

namespace LensControlService
{
    /// <summary>
    /// Shut down timeouts so the service can determine when a given shutdown has become unrecoverable.
    /// If the timeout expires but the task has not shut down gracefully, the service forces its exit.
    /// </summary>
    public class ShutdownTimeouts
    {
        /// <see cref="LensControlBackgroundService.ShutdownTimeout" />
        public static TimeSpan ServiceHost = TimeSpan.FromSeconds(65);

        /// <see cref="DevicesBackgroundService.ShutdownTimeout" />
        public static TimeSpan DevicesBackgroundService = TimeSpan.FromSeconds(10);

        /// <see cref="SocketServerBackgroundService.ShutdownTimeout" />
        public static TimeSpan SocketServerBackgroundService = TimeSpan.FromSeconds(10);

        /// <see cref="DfuExecutionBackgroundService.ShutdownTimeout" />
        public static TimeSpan DfuExecutionBackgroundService = TimeSpan.FromSeconds(60);

        /// <see cref="LensMessagingBackgroundService.ShutdownTimeout" />
        public static TimeSpan LensMessagingBackgroundService = TimeSpan.FromSeconds(10);

        /// <summary>
        /// A default value for tasks to use if they haven't been implemented with a more specific timeout. Such cases are not
        /// ideal, since every background task should absolutely have a set defined here.
        /// </summary>
        public static TimeSpan DefaultBackgroundService = TimeSpan.FromSeconds(10);
    }
}

/// <remarks>
/// Given this list will be used for lookups we define all the values as <see cref="string" /> so that
/// the user doesn't need to cast every time. The values can be virtually anything, so not restricting them
/// seems acceptable.
/// </remarks>
public enum ClientContext
{
    /// <summary>
    /// EnumExtensions reads these attributes through reflection. A member without an attribute
    /// gives an empty string, or false for IsRoom.
    /// </summary>
    [ProxyAgent("com.valnenex.lens.proxy.agent.lens.mtr")]
    [AppName("MTR_APP")]
    [Pid("MTR")]
    [Family("Room PC Family")]
    [IsRoom(true)]
    MTR,

    /// <summary>
    /// GetRoomContext compares the registry's PCRoomType value against this Pid without regard to
    /// case.
    /// </summary>
    [ProxyAgent("com.valnenex.lens.proxy.agent.lens.zoom")]
    [AppName("ZOOM_APP")]
    [Pid("Zoom")]
    [Family("Room PC Family")]
    [IsRoom(true)]
    ZOOM,

    [ProxyAgent("com.valnenex.lens.proxy.agent.lens.pcroom")]
    [AppName("PCROOM_APP")]
    [Pid("PCRoom")]
    [Family("Room PC Family")]
    [IsRoom(true)]
    PCROOM,

    /// <summary>
    /// Both desktop contexts share the same proxy agent, app name and family, and differ only in
    /// Pid.
    /// </summary>
    [ProxyAgent("com.valnenex.lens.proxy.agent.lens.base")]
    [AppName("OZ_APP")]
    [Pid("lens-desktop-windows")]
    [Family("Lens App Family")]
    DESKTOP_WIN,

    [ProxyAgent("com.valnenex.lens.proxy.agent.lens.base")]
    [AppName("OZ_APP")]
    [Pid("lens-desktop-mac")]
    [Family("Lens App Family")]
    DESKTOP_MAC,

    /// <summary>
    /// DFU, VANILLA and UNKNOWN have empty values and no IsRoom attribute, so IsRoomSystem returns
    /// false for them.
    /// </summary>
    [ProxyAgent("")]
    [AppName("")]
    [Pid("")]
    [Family("")]
    DFU,

    [ProxyAgent("")]
    [AppName("")]
    [Pid("")]
    [Family("")]
    VANILLA,

    [ProxyAgent("")]
    [AppName("")]
    [Pid("")]
    [Family("")]
    UNKNOWN
}

[AttributeUsage(AttributeTargets.Field)]
public class ProxyAgentAttribute : Attribute
{
    public string ProxyAgent { get; }

    public ProxyAgentAttribute(string proxyAgent)
    {
        ProxyAgent = proxyAgent;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class AppNameAttribute : Attribute
{
    public string AppName { get; }

    public AppNameAttribute(string appName)
    {
        AppName = appName;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class FamilyAttribute : Attribute
{
    public string Family { get; }

    public FamilyAttribute(string family)
    {
        Family = family;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class PidAttribute : Attribute
{
    public string Pid { get; }

    public PidAttribute(string pid)
    {
        Pid = pid;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class IsRoomAttribute : Attribute
{
    public bool IsRoom { get; }

    public IsRoomAttribute(bool isRoom)
    {
        IsRoom = isRoom;
    }
}

public static class EnumExtensions
{
    public static string GetProxyAgent(this Enum enumValue)
    {
        return enumValue.GetAttribute<ProxyAgentAttribute>()?.ProxyAgent ?? "";
    }

    public static string GetAppName(this Enum enumValue)
    {
        return enumValue.GetAttribute<AppNameAttribute>()?.AppName ?? "";
    }

    public static string GetFamily(this Enum enumValue)
    {
        return enumValue.GetAttribute<FamilyAttribute>()?.Family ?? "";
    }

    public static string GetPid(this Enum enumValue)
    {
        return enumValue.GetAttribute<PidAttribute>()?.Pid ?? "";
    }

    public static bool GetIsRoom(this Enum enumValue)
    {
        return enumValue.GetAttribute<IsRoomAttribute>()?.IsRoom ?? false;
    }

    private static T? GetAttribute<T>(this Enum enumValue) where T : Attribute
    {
        // The lookup goes by the member's name from ToString; a value that doesn't name a single
        // member, such as an undefined number or a combination of flags, finds no member and gives
        // null.
        var memInfo = enumValue.GetType().GetMember(enumValue.ToString()).FirstOrDefault();
        // The false argument means inherited attributes are not searched, and only the first
        // matching attribute is used.
        return memInfo?.GetCustomAttributes(typeof(T), false).FirstOrDefault() as T;
    }
}

namespace LensControlService
{
    public struct ExitCodes
    {
        public const int ShutdownGracefully = 0;
        /// <summary>
        /// Negative exit codes tell the two kinds of failure apart from a graceful shutdown, which
        /// exits with 0.
        /// </summary>
        public const int ServiceHostFailed = -1;
        public const int ShutdownUngracefully = -2;
    }
}
