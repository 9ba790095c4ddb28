namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Seam over native device, completion port, CfgMgr, Bluetooth, ETW and SetupAPI calls so that
    /// callers can be faked in tests.
    /// </summary>
    public interface IInterop
    {
        /// <summary>
        /// Creates or opens a file or I/O device.
        /// </summary>
        /// <param name="fileName">The name of the file or device to be created or opened.</param>
        /// <param name="dwDesiredAccess">The requested access to the file or device.</param>
        /// <param name="dwShareMode">The requested sharing mode of the file or device.</param>
        /// <param name="lpSecurityAttributes">file handle returned by the function is inheritable by child processes</param>
        /// <param name="dwCreationDisposition">An action to take on a file or device that exists or does not exist.</param>
        /// <param name="dwFlagsAndAttributes">The file or device attributes and flags, FILE_ATTRIBUTE_NORMAL being the most common default value for files.</param>
        /// <param name="hTemplateFile">A valid handle to a template file with the GENERIC_READ access right</param>
        IntPtr CallCreateFile(string fileName,
                               ulong dwDesiredAccess,
                               ulong dwShareMode,
                               IntPtr lpSecurityAttributes,
                               ulong dwCreationDisposition,
                               ulong dwFlagsAndAttributes,
                               IntPtr hTemplateFile);

        /// <summary>
        /// Closes an open object handle.
        /// </summary>
        /// <param name="hObject">A valid handle to an open object.</param>
        bool CallCloseHandle(IntPtr hObject);

        /// <summary>
        /// Returns false on failure; CallGetLastPInvokeError then gives the reason, such as
        /// ERROR_IO_PENDING for overlapped I/O.
        /// </summary>
        bool CallDeviceIoControl(IntPtr hDevice,
                                  ulong dwIoControlCode,
                                  IntPtr lpInBuffer,
                                  ulong nInBufferSize,
                                  byte[] lpOutBuffer,
                                  ulong nOutBufferSize,
                                  ref int lpBytesReturned,
                                  IntPtr lpOverlapped);

        /// <summary>
        /// CreateIoCompletionPort - creates a different completion port for each device
        /// </summary>
        /// <param name="fileHandle">Handle for the file (device interface). This handle is returned by CreateFile</param>
        /// <param name="existingCompletionPort">Existing completion port to associated the device interface with. NULL denotes a new completion port</param>
        /// <param name="completionKey">Application-defined completion key, one per device</param>
        /// <param name="numberOfConcurrentThreads">Number of concurrent threads should be allowed on the completion port</param>
        IntPtr CallCreateIoCompletionPort(IntPtr fileHandle,
                                           IntPtr existingCompletionPort,
                                           uint completionKey,
                                           uint numberOfConcurrentThreads);

        /// <summary>
        /// GetQueuedCompletionStatus
        /// </summary>
        /// <param name="completionPort">IO completion port handle</param>
        /// <param name="ptrBytesTransferred">The number of bytes transferred (optional)</param>
        /// <param name="ptrCompletionKey">Completion key associated with device</param>
        /// <param name="lpOverlapped">Overlapped structure</param>
        /// <param name="dwMilliseconds">Timeout value in milliseconds</param>
        bool CallGetQueuedCompletionStatus(IntPtr completionPort,
                                            out uint ptrBytesTransferred,
                                            out uint ptrCompletionKey,
                                            IntPtr lpOverlapped,
                                            uint dwMilliseconds);

        /// <summary>
        /// PostQueuedCompletionStatus attempts to queue a completion status packet to an I/O completion port
        /// </summary>
        /// <param name="completionPort">A handle to an I/O completion port to which the I/O completion packet is to be posted.</param>
        /// <param name="dwNumberOfBytesTransferred">The value to be returned through the lpNumberOfBytesTransferred parameter of the GetQueuedCompletionStatus function.</param>
        /// <param name="dwCompletionKey">The value to be returned through the lpCompletionKey parameter of the GetQueuedCompletionStatus function.</param>
        /// <param name="lpOverlapped">The value to be returned through the lpOverlapped parameter of the GetQueuedCompletionStatus function.</param>
        bool CallPostQueuedCompletionStatus(IntPtr completionPort,
                                             uint dwNumberOfBytesTransferred,
                                             uint dwCompletionKey,
                                             IntPtr lpOverlapped);

        /// <summary>
        /// Must be called right after the failing call, before any other P/Invoke overwrites the
        /// error.
        /// </summary>
        int CallGetLastPInvokeError();

        Interop.Configret CallCmRegisterNotification(IntPtr pFilter,
                                                      IntPtr pContext,
                                                      Interop.CmNotifyCallback pCallback,
                                                      out IntPtr pNotifyContext);

        Interop.Configret CallCmUnregisterNotification(IntPtr pContext);

        Interop.Configret CallCmGetDeviceInterfaceListSize(out uint pulLen,
                                                            Guid interfaceClassGuid,
                                                            string pDeviceID,
                                                            Interop.CmGetDeviceInterfaceList ulFlags);

        Interop.Configret CallCmGetDeviceInterfaceList(Guid interfaceClassGuid,
                                                        string pDeviceID,
                                                        byte[] buffer,
                                                        uint bufferLen,
                                                        Interop.CmGetDeviceInterfaceList ulFlags);

        IntPtr CallBluetoothFindFirstRadio(ref Interop.BluetoothFindRadioParams pBtFRp, out IntPtr phRadio);

        uint CallBluetoothGetDeviceInfo(IntPtr hRadio, ref Interop.BluetoothDeviceInfo pBtDi);

        uint CallStartTrace(out ulong traceHandle, string instanceName, ref Interop.EventTraceProperties properties);

        ulong CallControlTrace(ulong traceId, string instanceName, ref Interop.EventTraceProperties properties, ulong controlCode);

        ulong CallEnableTrace(ulong traceHandle, in Guid providerId, uint controlCode, byte level);

        /// <summary>
        /// Passing a null buffer with length 0 only fills requiredSize, counted in characters, not
        /// bytes.
        /// </summary>
        int CallSetupGetInfFileList(
                             string? dirPath,
                             uint infStyle,
                             byte[]? buffer,
                             uint bufferLen,
                             out uint requiredSize);

        /// <summary>
        /// With a null handle and size 0, requiredSize gets the byte count needed for the second
        /// call.
        /// </summary>
        int CallSetupGetInfInformation(
                             string infSpec,
                             uint searchControl,
                             SafeHandle returnBuffer,
                             uint returnBufferSize,
                             out uint requiredSize);

        /// <summary>
        /// The originalFileInfo block must already hold a struct with cbSize set.
        /// </summary>
        int CallSetupQueryInfOriginalFileInformation(
                                      SafeHandle infInformation,
                                      uint infIndex,
                                      IntPtr alternatePlatformInfo,
                                      SafeHandle originalFileInfo);
    }
}
