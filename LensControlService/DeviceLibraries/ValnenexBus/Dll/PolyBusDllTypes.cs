using System.Runtime.InteropServices;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll;

/// <summary>
/// Result codes of the native device library's functions; 0 is success.
/// </summary>
public enum PolyBusDllResult
{
    Success,
    Failure,
    BufferTooSmall,
    IllegalArgument,
    NotFound,
    NotSupported,
    DataNotAvailable,
    Busy,
    UsageNotFound,
    NotImplemented,
    InvalidProductSerialNumber,
    InvalidProductBuildNumber,
    InvalidReference,
    InvalidPointer,
    InvalidHandle,
    InvalidDeviceHandle,
    InvalidDeviceApi,
    HidDeviceError,
    SystemError,
    NoMemory,
    NotEnoughMemory,
    AccessDenied,
    SharingViolation,
    Timeout,
    BladeRunnerNotSupported,
    BladeRunnerProtocolError,
    BladeRunnerResultException,
    BladeRunnerBadVersion,
    BladeRunnerCancelled,
    BladeRunnerCanRepeat,
    HidWriteError,
    HidReadError,
    IoSystemError,
    StdLibException,
    QueueCancelled,
    DeviceAlreadyExists,
    DeviceNotConnected,
    ServiceClosed,
    JsonSyntaxError,
    JsonInvalidRequestList,
    JsonInvalidRequest
}

/// <summary>
/// Flags of the native library's context initialization.
/// </summary>
[Flags]
public enum PolyBusDllInitializationFlags : uint
{
    NOTIFICATIONS = 1,
    ACE_CONDUCTOR_MODE = 2
}

/// <summary>
/// How devices are enumerated; the default takes all devices.
/// </summary>
public enum DeviceEnumerationMode
{
    All
}

/// <summary>
/// The native library calls this with each notification's JSON text, from a thread of its own.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
public delegate void BusDeviceNotificationCallback(string notification);
