/*
 * Thin wrappers over Windows APIs for device files, completion ports, configuration-manager
 * notifications and interface lists, Bluetooth radios, event tracing and INF queries, with the
 * structs and constants those calls need. Each Call method only adapts types: it narrows ulong
 * arguments to the uint the API takes, halves byte counts where the API counts characters, and
 * turns setupapi's bool into 1 or 0. None of them check results; return codes and the saved last
 * error are left to the caller.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// IInterop by P/Invoke into kernel32, cfgmgr32, bthprops, advapi32 and setupapi. The byte[]
    /// buffers' lengths are in bytes; they are handed on in characters where the API counts those.
    /// </summary>
    public class Interop : IInterop
    {
        /// <summary>
        /// Win32 codes as uint, for comparison with the uint that calls such as StartTrace return.
        /// </summary>
        public const uint ERROR_SUCCESS = (uint)Win32ErrorCodes.ERROR_SUCCESS;
        public const uint ERROR_ALREADY_EXISTS = (uint)Win32ErrorCodes.ERROR_ALREADY_EXISTS;
        public const uint EVENT_ENABLE_TRACE_ON = (uint)EventTraceFlags.EVENT_CONTROL_CODE_ENABLE_PROVIDER;
        public const uint EVENT_ENABLE_TRACE_OFF = (uint)EventTraceFlags.EVENT_CONTROL_CODE_DISABLE_PROVIDER;
        /// <summary>
        /// A ulong to match CallControlTrace's controlCode, which is narrowed to uint before the
        /// call.
        /// </summary>
        public const ulong EVENT_TRACE_CONTROL_STOP = (ulong)EventTraceFlags.EVENT_TRACE_CONTROL_STOP;

        /// <summary>
        /// The driver's own request: a FILE_DEVICE_UNKNOWN device and a function number from the
        /// range left to vendors (0x800 up).
        /// </summary>
        public static readonly ulong IOCTL_VALNENEX_DEVICE_PAIR_REQUESTED_NOTIFICATION =
            CTL_CODE(FILE_DEVICE_UNKNOWN, 0x800, IoMethodBuffer.METHOD_BUFFERED, IoCtlFileAccess.FILE_ANY_ACCESS);

        /// <summary>
        /// A const, so it already has its value when the static IOCTL field above is initialized,
        /// even though it is declared after it.
        /// </summary>
        private const uint FILE_DEVICE_UNKNOWN = 0x22;

        /// <summary>
        /// Packs the code the way the Windows CTL_CODE macro does: device type in bits 16 to 31,
        /// access in bits 14 and 15, function in bits 2 to 13, and method in bits 0 and 1. For the
        /// IOCTL above, 0x22 &lt;&lt; 16 is 0x220000 and 0x800 &lt;&lt; 2 is 0x2000, giving
        /// 0x222000 before the access and method bits are ORed in.
        /// </summary>
        private static uint CTL_CODE(uint deviceType, uint function, IoMethodBuffer method, IoCtlFileAccess access) =>
            (deviceType << 16) | ((uint)access << 14) | (function << 2) | (uint)method;

        /// <summary>
        /// Only these codes are named; any other code still arrives, as an unnamed value of the
        /// enum.
        /// </summary>
        public enum Configret : uint
        {
            CR_SUCCESS = 0x00,
            /// <summary>
            /// Returned when the interface list outgrows the buffer, for example when an interface
            /// arrives between the size query and the list call.
            /// </summary>
            CR_BUFFER_SMALL = 0x1A,
        }

        public enum CmNotifyAction : uint
        {
            CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL = 0,
            CM_NOTIFY_ACTION_DEVICEQUERYREMOVE = 2,
        }

        /// <summary>
        /// Tells the API which union member of CmNotifyFilter to read: classGuid for 0, hTarget for
        /// 1.
        /// </summary>
        public enum CmNotifyFilterType : uint
        {
            CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE = 0,
            CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE = 1,
        }

        public enum CmGetDeviceInterfaceList : uint
        {
            CM_GET_DEVICE_INTERFACE_LIST_PRESENT = 0,
        }

        /// <summary>
        /// A delegate passed to CM_Register_Notification must stay referenced until the
        /// registration is removed; otherwise the collector may free it while the system still
        /// calls it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        public delegate int CmNotifyCallback(nint hNotify, nint context, CmNotifyAction action, nint eventData, int eventDataSize);

        /// <summary>
        /// CM_NOTIFY_FILTER: the header, then a union whose largest member is a 200-character
        /// instance id.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 416)]
        public struct CmNotifyFilter
        {
            /// <summary>
            /// cbSize sits at 0 and the filter type at 8; the native Flags word at 4 and the
            /// reserved word at 12 have no field here.
            /// </summary>
            [FieldOffset(0)] public uint cbSize;
            [FieldOffset(8)] public CmNotifyFilterType filterType;
            /// <summary>
            /// classGuid and hTarget both start at 16, where the union begins, so writing one
            /// overwrites the other's bytes. Sixteen header bytes plus 200 UTF-16 characters (400
            /// bytes) make the 416.
            /// </summary>
            [FieldOffset(16)] public Guid classGuid;
            [FieldOffset(16)] public nint hTarget;

            /// <summary>
            /// this() starts from all fields zero; only cbSize, the filter type and one union
            /// member are then set.
            /// </summary>
            public CmNotifyFilter(Guid interfaceClass) : this()
            {
                cbSize = 416;
                filterType = CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE;
                classGuid = interfaceClass;
            }

            public CmNotifyFilter(nint deviceHandle) : this()
            {
                cbSize = 416;
                filterType = CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE;
                hTarget = deviceHandle;
            }
        }

        /// <summary>
        /// The head of CM_NOTIFY_EVENT_DATA; the action's data follows it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct CmNotifyEventData
        {
            /// <summary>
            /// Eight bytes in all, so the action's data begins eight bytes past the eventData
            /// pointer the callback receives.
            /// </summary>
            public CmNotifyFilterType filterType;
            public uint reserved;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct BluetoothFindRadioParams
        {
            public uint dwSize;

            public BluetoothFindRadioParams()
            {
                dwSize = (uint)Marshal.SizeOf<BluetoothFindRadioParams>();
            }
        }

        /// <summary>
        /// BLUETOOTH_DEVICE_INFO up to fAuthenticated; the times and the name fill the rest of its
        /// 560 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 560)]
        public struct BluetoothDeviceInfo
        {
            /// <summary>
            /// Sequential layout pads four bytes after dwSize, putting address at 8 as the native
            /// ULONGLONG is. The BOOLs marshal as 4-byte ints at 20, 24 and 28.
            /// </summary>
            public uint dwSize;
            public ulong address;
            public uint ulClassofDevice;
            [MarshalAs(UnmanagedType.Bool)] public bool fConnected;
            [MarshalAs(UnmanagedType.Bool)] public bool fRemembered;
            [MarshalAs(UnmanagedType.Bool)] public bool fAuthenticated;

            public BluetoothDeviceInfo()
            {
                // Because of the explicit Size, Marshal.SizeOf gives 560.
                dwSize = (uint)Marshal.SizeOf<BluetoothDeviceInfo>();
            }
        }

        /// <summary>
        /// EVENT_TRACE_PROPERTIES (its WNODE_HEADER inlined) followed by the session name and the log
        /// file name, which the offsets point at.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct EventTraceProperties
        {
            public uint wnodeBufferSize;
            public uint providerId;
            public ulong historicalContext;
            public long timeStamp;
            public Guid guid;
            public uint clientContext;
            public uint wnodeFlags;
            public uint bufferSize;
            public uint minimumBuffers;
            public uint maximumBuffers;
            public uint maximumFileSize;
            public uint logFileMode;
            public uint flushTimer;
            public uint enableFlags;
            public int ageLimit;
            public uint numberOfBuffers;
            public uint freeBuffers;
            public uint eventsLost;
            public uint buffersWritten;
            public uint logBuffersLost;
            public uint realTimeBuffersLost;
            /// <summary>
            /// Pointer-sized, so the struct's size differs between 32-bit and 64-bit processes;
            /// Create measures the size at run time, so the offsets fit either.
            /// </summary>
            public nint loggerThreadId;
            public uint logFileNameOffset;
            public uint loggerNameOffset;
            /// <summary>
            /// Each name is an inline buffer of 1024 UTF-16 characters (2048 bytes); a longer
            /// string is cut to 1023 characters plus the terminator.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)] public string loggerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 1024)] public string logFileName;

            public static EventTraceProperties Create(string file, string name)
            {
                var size = Marshal.SizeOf<EventTraceProperties>();
                // The names fill the last 4096 bytes. loggerName starts 2 * 2 * 1024 = 4096 bytes
                // before the end and logFileName 2048 bytes before it, exactly where the marshaler
                // places them.
                return new EventTraceProperties
                {
                    wnodeBufferSize = (uint)size,
                    wnodeFlags = (uint)WnodeFlags.WNODE_FLAG_TRACED_GUID,
                    // 1: time stamps from the performance counter.
                    clientContext = 1,
                    loggerNameOffset = (uint)(size - 2 * 2 * 1024),
                    logFileNameOffset = (uint)(size - 2 * 1024),
                    loggerName = name,
                    logFileName = file,
                };
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public unsafe struct SpOriginalFileInfo
        {
            /// <summary>
            /// The marshaled size of the header and both MAX_PATH character buffers; the setupapi
            /// query requires it to be set.
            /// </summary>
            public uint cbSize;
            public fixed char originalInfName[(int)WinDef.MAX_PATH];
            public fixed char originalCatalogName[(int)WinDef.MAX_PATH];

            public SpOriginalFileInfo()
            {
                cbSize = (uint)Marshal.SizeOf<SpOriginalFileInfo>();
            }
        }

        /// <summary>
        /// Memory from Marshal.AllocHGlobal, freed when the handle is disposed.
        /// </summary>
        public class UnmanagedMemoryHandle : SafeHandle
        {
            /// <summary>
            /// Wraps zero, so IsInvalid is true and ReleaseHandle never runs for it. Because it is
            /// shared, it must not be disposed: a closed SafeHandle can no longer be passed to a
            /// P/Invoke.
            /// </summary>
            public static readonly UnmanagedMemoryHandle Null = new(IntPtr.Zero);

            /// <summary>
            /// Zero is the invalid value and ownsHandle is true, so the memory is freed on Dispose,
            /// or else by the finalizer; the caller must not free it as well.
            /// </summary>
            public UnmanagedMemoryHandle(IntPtr memory) : base(IntPtr.Zero, true)
            {
                SetHandle(memory);
            }

            public override bool IsInvalid => handle == IntPtr.Zero;

            protected override bool ReleaseHandle()
            {
                Marshal.FreeHGlobal(handle);
                return true;
            }
        }

        /// <summary>
        /// The ulong arguments are cast to uint, dropping any bits above 32. On failure the result
        /// is INVALID_HANDLE_VALUE (-1); otherwise the caller closes the handle with
        /// CallCloseHandle.
        /// </summary>
        public IntPtr CallCreateFile(string fileName, ulong dwDesiredAccess, ulong dwShareMode, IntPtr lpSecurityAttributes,
            ulong dwCreationDisposition, ulong dwFlagsAndAttributes, IntPtr hTemplateFile) =>
            CreateFile(fileName, (uint)dwDesiredAccess, (uint)dwShareMode, lpSecurityAttributes, (uint)dwCreationDisposition,
                (uint)dwFlagsAndAttributes, hTemplateFile);

        public bool CallCloseHandle(IntPtr hObject) => CloseHandle(hObject);

        /// <summary>
        /// The output array is pinned only for the duration of the call, and nOutBufferSize is
        /// passed as given, not taken from the array's length.
        /// </summary>
        public bool CallDeviceIoControl(IntPtr hDevice, ulong dwIoControlCode, IntPtr lpInBuffer, ulong nInBufferSize,
            byte[] lpOutBuffer, ulong nOutBufferSize, ref int lpBytesReturned, IntPtr lpOverlapped) =>
            DeviceIoControl(hDevice, (uint)dwIoControlCode, lpInBuffer, (uint)nInBufferSize, lpOutBuffer, (uint)nOutBufferSize,
                ref lpBytesReturned, lpOverlapped);

        public IntPtr CallCreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, uint completionKey,
            uint numberOfConcurrentThreads) =>
            CreateIoCompletionPort(fileHandle, existingCompletionPort, completionKey, numberOfConcurrentThreads);

        public bool CallGetQueuedCompletionStatus(IntPtr completionPort, out uint ptrBytesTransferred, out uint ptrCompletionKey,
            IntPtr lpOverlapped, uint dwMilliseconds)
        {
            // The key comes back pointer-sized and is narrowed to uint. The keys passed in through
            // the wrappers here are uint, so no bits are lost.
            var result = GetQueuedCompletionStatus(completionPort, out ptrBytesTransferred, out var completionKey, lpOverlapped, dwMilliseconds);
            ptrCompletionKey = (uint)completionKey;
            return result;
        }

        public bool CallPostQueuedCompletionStatus(IntPtr completionPort, uint dwNumberOfBytesTransferred, uint dwCompletionKey,
            IntPtr lpOverlapped) =>
            PostQueuedCompletionStatus(completionPort, dwNumberOfBytesTransferred, dwCompletionKey, lpOverlapped);

        /// <summary>
        /// Reads the error saved by the last P/Invoke on this thread. Every import here sets it, so
        /// read it right after the failing call and before any other P/Invoke.
        /// </summary>
        public int CallGetLastPInvokeError() => Marshal.GetLastPInvokeError();

        /// <summary>
        /// pFilter must point to a CmNotifyFilter in unmanaged memory. pContext is handed unchanged
        /// to each callback, and pNotifyContext is the handle to pass to
        /// CallCmUnregisterNotification.
        /// </summary>
        public Configret CallCmRegisterNotification(IntPtr pFilter, IntPtr pContext, CmNotifyCallback pCallback, out IntPtr pNotifyContext) =>
            CM_Register_Notification(pFilter, pContext, pCallback, out pNotifyContext);

        public Configret CallCmUnregisterNotification(IntPtr pContext) => CM_Unregister_Notification(pContext);

        /// <summary>
        /// pulLen counts characters, including the terminators of the multi-string, so a byte[] for
        /// CallCmGetDeviceInterfaceList needs twice that. A null pDeviceID lists the interfaces of
        /// all devices.
        /// </summary>
        public Configret CallCmGetDeviceInterfaceListSize(out uint pulLen, Guid interfaceClassGuid, string pDeviceID,
            CmGetDeviceInterfaceList ulFlags) =>
            CM_Get_Device_Interface_List_Size(out pulLen, ref interfaceClassGuid, pDeviceID, ulFlags);

        /// <summary>
        /// bufferLen is in bytes and is halved for the API, so 300 bytes become 150 characters and
        /// an odd length loses its last byte. The buffer receives a double-null-terminated list of
        /// UTF-16 interface paths.
        /// </summary>
        public Configret CallCmGetDeviceInterfaceList(Guid interfaceClassGuid, string pDeviceID, byte[] buffer, uint bufferLen,
            CmGetDeviceInterfaceList ulFlags) =>
            CM_Get_Device_Interface_List(ref interfaceClassGuid, pDeviceID, buffer, bufferLen / sizeof(char), ulFlags);

        /// <summary>
        /// Returns a find handle and puts the first radio's handle in phRadio; the result is zero
        /// when no radio is found. The caller closes both handles.
        /// </summary>
        public IntPtr CallBluetoothFindFirstRadio(ref BluetoothFindRadioParams pBtFRp, out IntPtr phRadio) =>
            BluetoothFindFirstRadio(ref pBtFRp, out phRadio);

        public uint CallBluetoothGetDeviceInfo(IntPtr hRadio, ref BluetoothDeviceInfo pBtDi) => BluetoothGetDeviceInfo(hRadio, ref pBtDi);

        /// <summary>
        /// properties should come from EventTraceProperties.Create so its sizes and offsets agree;
        /// ERROR_ALREADY_EXISTS means a session with that name is already running.
        /// </summary>
        public uint CallStartTrace(out ulong traceHandle, string instanceName, ref EventTraceProperties properties) =>
            StartTrace(out traceHandle, instanceName, ref properties);

        public ulong CallControlTrace(ulong traceId, string instanceName, ref EventTraceProperties properties, ulong controlCode) =>
            ControlTrace(traceId, instanceName, ref properties, (uint)controlCode);

        /// <summary>
        /// The arguments are reordered into EnableTrace's order with the enable code first, and
        /// enableFlag is fixed at 0.
        /// </summary>
        public ulong CallEnableTrace(ulong traceHandle, in Guid providerId, uint controlCode, byte level) =>
            EnableTrace(controlCode, 0, level, in providerId, traceHandle);

        /// <summary>
        /// buffer may be null with bufferLen 0 to ask only for requiredSize, which comes back in
        /// characters. bufferLen is given in bytes and halved before the call.
        /// </summary>
        public int CallSetupGetInfFileList(string? dirPath, uint infStyle, byte[]? buffer, uint bufferLen, out uint requiredSize) =>
            SetupGetInfFileList(dirPath, infStyle, buffer, bufferLen / sizeof(char), out requiredSize) ? 1 : 0;

        /// <summary>
        /// returnBufferSize is passed unchanged, because this API counts its buffer in bytes.
        /// </summary>
        public int CallSetupGetInfInformation(string infSpec, uint searchControl, SafeHandle returnBuffer, uint returnBufferSize,
            out uint requiredSize) =>
            SetupGetInfInformation(infSpec, searchControl, returnBuffer, returnBufferSize, out requiredSize) ? 1 : 0;

        /// <summary>
        /// originalFileInfo must hold an SpOriginalFileInfo whose cbSize is set, as its constructor
        /// does.
        /// </summary>
        public int CallSetupQueryInfOriginalFileInformation(SafeHandle infInformation, uint infIndex, IntPtr alternatePlatformInfo,
            SafeHandle originalFileInfo) =>
            SetupQueryInfOriginalFileInformation(infInformation, infIndex, alternatePlatformInfo, originalFileInfo) ? 1 : 0;

        /// <summary>
        /// CharSet.Unicode makes the runtime bind the W export, CreateFileW here, and marshal
        /// strings as UTF-16; the other Unicode imports below work the same way.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes,
            uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(IntPtr hDevice, uint ioControlCode, IntPtr inBuffer, uint inBufferSize,
            byte[] outBuffer, uint outBufferSize, ref int bytesReturned, IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateIoCompletionPort(IntPtr fileHandle, IntPtr existingCompletionPort, nuint completionKey,
            uint numberOfConcurrentThreads);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetQueuedCompletionStatus(IntPtr completionPort, out uint bytesTransferred, out nuint completionKey,
            IntPtr overlapped, uint milliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool PostQueuedCompletionStatus(IntPtr completionPort, uint bytesTransferred, nuint completionKey,
            IntPtr overlapped);

        [DllImport("cfgmgr32.dll", SetLastError = true)]
        private static extern Configret CM_Register_Notification(IntPtr filter, IntPtr context, CmNotifyCallback callback,
            out IntPtr notifyContext);

        [DllImport("cfgmgr32.dll", SetLastError = true)]
        private static extern Configret CM_Unregister_Notification(IntPtr notifyContext);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Configret CM_Get_Device_Interface_List_Size(out uint length, ref Guid interfaceClassGuid, string deviceId,
            CmGetDeviceInterfaceList flags);

        [DllImport("cfgmgr32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Configret CM_Get_Device_Interface_List(ref Guid interfaceClassGuid, string deviceId, byte[] buffer,
            uint bufferLength, CmGetDeviceInterfaceList flags);

        [DllImport("bthprops.cpl", SetLastError = true)]
        private static extern IntPtr BluetoothFindFirstRadio(ref BluetoothFindRadioParams findRadioParams, out IntPtr radio);

        [DllImport("bthprops.cpl", SetLastError = true)]
        private static extern uint BluetoothGetDeviceInfo(IntPtr radio, ref BluetoothDeviceInfo deviceInfo);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint StartTrace(out ulong traceHandle, string instanceName, ref EventTraceProperties properties);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint ControlTrace(ulong traceHandle, string instanceName, ref EventTraceProperties properties,
            uint controlCode);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint EnableTrace(uint enable, uint enableFlag, uint enableLevel, in Guid controlGuid, ulong traceHandle);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupGetInfFileList(string? directoryPath, uint infStyle, byte[]? returnBuffer,
            uint returnBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupGetInfInformation(string infSpec, uint searchControl, SafeHandle returnBuffer,
            uint returnBufferSize, out uint requiredSize);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetupQueryInfOriginalFileInformation(SafeHandle infInformation, uint infIndex,
            IntPtr alternatePlatformInfo, SafeHandle originalFileInfo);
    }
}
