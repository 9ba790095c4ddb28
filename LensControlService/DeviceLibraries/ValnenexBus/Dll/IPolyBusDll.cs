/*
 * Mirrors the native functions under their native names; every one except poly_bus_get_utf8
 * returns a PolyBusDllResult. The two sized-buffer calls take the caller's buffer and its size and
 * report a byte count through a ref argument. poly_bus_request returns its response as a native
 * pointer, which poly_bus_get_utf8 and poly_bus_free then take.
 */
using System.Text;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll;

/// <summary>
/// The native device library's functions, so that the library can be replaced (see PolyBusDll).
/// </summary>
public interface IPolyBusDll
{
    PolyBusDllResult poly_bus_get_devices(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes, int Flags);
    /// <summary>
    /// The delegate passed here must stay referenced until it is unregistered, because the garbage
    /// collector does not see the native library's hold on it.
    /// </summary>
    PolyBusDllResult poly_bus_register_notification_callback(BusDeviceNotificationCallback Notification);
    PolyBusDllResult poly_bus_unregister_notification_callback(BusDeviceNotificationCallback Notification);
    PolyBusDllResult poly_bus_request(byte[]? request, ref nint response);
    string poly_bus_get_utf8(nint response);
    PolyBusDllResult poly_bus_free(nint response);
    PolyBusDllResult poly_initialize_context_ex2(ref nint apiNativeContext, uint flags, byte[] filterData);
    PolyBusDllResult poly_cleanup_context(nint apiNativeContext);
    PolyBusDllResult poly_get_version(uint cInpBuff, byte[] verBuffer);
    PolyBusDllResult poly_dfu_get_detailed_version(nint context, int device_id, uint buffer_size, byte[] buffer, ref uint buffer_size_req);
    PolyBusDllResult get_logging_level(ref int logLevel);
    PolyBusDllResult set_logging_level(ref int logLevel);
    PolyBusDllResult get_log_output_path(StringBuilder logPath);
    PolyBusDllResult set_log_output_path(StringBuilder logPath);
}
