/*
 * Exposes the native bus library's exports to managed code through IPolyBusDll: each public method
 * forwards its arguments unchanged to a private P/Invoke declaration and returns the native result
 * code, except poly_bus_get_utf8, which turns the returned pointer into a managed string. Handles
 * pass from one call to the next: poly_initialize_context_ex2 fills a context handle that
 * poly_dfu_get_detailed_version and poly_cleanup_context take, and poly_bus_request fills a
 * response handle that poly_bus_get_utf8 reads and poly_bus_free releases. The class holds no
 * state, so call order and freeing are up to the caller.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace LensControlService.DeviceLibraries.ValnenexBus.Dll;

internal class PolyBusDll : IPolyBusDll
{
    private const string LibraryName = "clockwork/PolyBus.dll";

    /// <summary>
    /// A byte array is blittable, so the marshaller pins it and passes it directly, and anything
    /// the native side writes into jsBuffer is visible to the caller afterwards; return_bytes comes
    /// back through a pointer.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_bus_get_devices")]
    private static extern PolyBusDllResult poly_bus_get_devices_(byte[] jsBuffer, uint json_buffer_size,
        ref uint return_bytes, int Flags);

    /// <summary>
    /// The delegate is marshalled to a native function pointer that does not keep it alive, so the
    /// caller must keep the same delegate instance referenced for as long as it stays registered.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_bus_register_notification_callback")]
    private static extern PolyBusDllResult poly_bus_register_notification_callback_(
        [MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);

    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_bus_unregister_notification_callback")]
    private static extern PolyBusDllResult poly_bus_unregister_notification_callback_(
        [MarshalAs(UnmanagedType.FunctionPtr)] BusDeviceNotificationCallback Notification);

    /// <summary>
    /// A null request array is passed as a null pointer; the handle written into response is what
    /// poly_bus_get_utf8 and poly_bus_free take afterwards.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_bus_request", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_bus_request_(
        byte[]? request,
        ref nint response
    );

    /// <summary>
    /// Returns a raw pointer to UTF-8 text rather than a string, so that the public wrapper can
    /// copy it before the response is freed.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_bus_get_utf8", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint poly_bus_get_utf8_(
        nint response
    );

    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_bus_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_bus_free_(
        nint response
    );

    /// <summary>
    /// The context handle written here is the one poly_dfu_get_detailed_version uses and
    /// poly_cleanup_context releases.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_initialize_context_ex2",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_initialize_context_ex2_(
        ref nint apiNativeContext,
        uint flags,
        byte[] filterData
    );

    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_cleanup_context",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_cleanup_context_(
        nint apiNativeContext
    );

    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_get_version", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_get_version_(
        uint cInpBuff,
        byte[] verBuffer
    );

    /// <summary>
    /// The caller passes a buffer and its length; the native side can write into the pinned array
    /// and report a size back through buffer_size_req.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "poly_dfu_get_detailed_version",
        CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult poly_dfu_get_detailed_version_(
        nint context,
        int device_id,
        uint buffer_size,
        byte[] buffer,
        ref uint buffer_size_req);

    [DllImport("clockwork/PolyBus.dll", EntryPoint = "get_logging_level", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult get_logging_level_(
        ref int logLevel
    );

    /// <summary>
    /// The level is passed by pointer, even for the setter.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "set_logging_level", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult set_logging_level_(
        ref int logLevel
    );

    /// <summary>
    /// A StringBuilder is marshalled in and out using the attribute's default character set, and
    /// its Capacity sets how large a buffer the native code receives, so the caller must size it
    /// before reading the path.
    /// </summary>
    [DllImport("clockwork/PolyBus.dll", EntryPoint = "get_log_output_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult get_log_output_path_(
        StringBuilder logPath
    );

    [DllImport("clockwork/PolyBus.dll", EntryPoint = "set_log_output_path", CallingConvention = CallingConvention.Cdecl)]
    private static extern PolyBusDllResult set_log_output_path_(
        StringBuilder logPath
    );


    public PolyBusDllResult poly_bus_get_devices(byte[] jsBuffer, uint json_buffer_size, ref uint return_bytes,
        int Flags)
    {
        return poly_bus_get_devices_(jsBuffer, json_buffer_size, ref return_bytes, Flags);
    }

    public PolyBusDllResult poly_bus_register_notification_callback(
        BusDeviceNotificationCallback Notification)
    {
        return poly_bus_register_notification_callback_(Notification);
    }

    public PolyBusDllResult poly_bus_unregister_notification_callback(
        BusDeviceNotificationCallback Notification)
    {
        return poly_bus_unregister_notification_callback_(Notification);
    }

    public PolyBusDllResult poly_bus_request(
        byte[]? request,
        ref nint response)
    {
        return poly_bus_request_(request, ref response);
    }

    public string poly_bus_get_utf8(
        nint response)
    {
        // PtrToStringUTF8 copies the text into a new managed string, so the result stays valid
        // after poly_bus_free; a null pointer gives null, which becomes an empty string.
        return Marshal.PtrToStringUTF8(poly_bus_get_utf8_(response)) ?? string.Empty;
    }

    public PolyBusDllResult poly_bus_free(
        nint response)
    {
        return poly_bus_free_(response);
    }

    public PolyBusDllResult poly_initialize_context_ex2(
        ref nint apiNativeContext,
        uint flags,
        byte[] filterData)
    {
        return poly_initialize_context_ex2_(ref apiNativeContext, flags, filterData);
    }

    public PolyBusDllResult poly_cleanup_context(
        nint apiNativeContext)
    {
        return poly_cleanup_context_(apiNativeContext);
    }

    public PolyBusDllResult poly_get_version(
        uint cInpBuff,
        byte[] verBuffer)
    {
        return poly_get_version_(cInpBuff, verBuffer);
    }

    public PolyBusDllResult poly_dfu_get_detailed_version(
        nint context,
        int device_id,
        uint buffer_size,
        byte[] buffer,
        ref uint buffer_size_req)
    {
        return poly_dfu_get_detailed_version_(context, device_id, buffer_size, buffer, ref buffer_size_req);
    }

    public PolyBusDllResult get_logging_level(
        ref int logLevel)
    {
        return get_logging_level_(ref logLevel);
    }

    public PolyBusDllResult set_logging_level(
        ref int logLevel)
    {
        return set_logging_level_(ref logLevel);
    }

    public PolyBusDllResult get_log_output_path(
        StringBuilder logPath)
    {
        return get_log_output_path_(logPath);
    }

    public PolyBusDllResult set_log_output_path(
        StringBuilder logPath)
    {
        return set_log_output_path_(logPath);
    }
}
