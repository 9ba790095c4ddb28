using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using BluetoothDeviceWatcher.DeviceDetection;
using LensControlService.Interfaces;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

// ReSharper disable InconsistentNaming

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    /// <summary>
    /// Provides filter driver notification listening/reading on system events.
    /// It opens a handle to the filter driver control device and starts IO completion
    /// that is waiting for bluetooth device pair request events. Before opening the
    /// handle this class is waiting for the e042db47-ce90-449c-a35c-3f7fac46ab8c
    /// interface device to appear which is a control device created by the driver.
    /// This notification is used to check for driver loading.
    /// </summary>
    public class FilterDriverNotificationListener : IFilterDriverNotificationListener, IDisposable
    {
        /// <summary>
        /// This many IOCTLs are kept pending at once, each with its own RequestId from 0 up to this
        /// count minus one.
        /// </summary>
        private const int NumberOfConcurrentEvents = 5;     // Driver can handle 5 concurrent requests.
        /// <summary>
        /// This id marks the packet posted to wake and stop the monitor. It is never sent to the
        /// driver.
        /// </summary>
        private const int CancelationRequestId = -1;

        /// <summary>
        /// Raised when a bluetooth device requested pairing.
        /// </summary>
        public event Action<DetectedBluetoothDevice>? OnDeviceInitiatedPairing;

        private readonly ILogger<FilterDriverNotificationListener> logger;
        private readonly IInterop interop;
        private readonly IOverlappedWrapper overlappedWrapper;
        private readonly Interop.CmNotifyCallback notificationCallback;
        private readonly object startedMutex;
        private nint driverHandle;
        private nint completionPortHandle;
        private bool started;
        private nint interfaceNotificationsContext;
        private nint devHandleNotificationsContext;
        private readonly IEtlLogger etlLogger;
        private readonly ILowerFiltersSettingWatchdog lowerFiltersSettingWatchdog;

        internal CancellationTokenSource CtsCompletionPortMonitor { get; private set; }
        private string deviceName = string.Empty;

        /// <summary>
        /// Tracks started tasks.
        /// </summary>
        private readonly TasksTracker tasksTracker = new();

        public FilterDriverNotificationListener(ILogger<FilterDriverNotificationListener> logger,
            IInterop interop,
            IOverlappedWrapper overlappedWrapper,
            IEtlLogger etlLogger,
            ILowerFiltersSettingWatchdog lowerFiltersSettingWatchdog)
        {
            this.logger = logger;
            this.interop = interop;
            this.overlappedWrapper = overlappedWrapper;
            this.etlLogger = etlLogger;
            this.lowerFiltersSettingWatchdog = lowerFiltersSettingWatchdog;
            startedMutex = new object();
            // -1 (INVALID_HANDLE_VALUE) marks "no handle" for both handles. CloseHandle skips that
            // value, so closing twice is harmless.
            driverHandle = new IntPtr(-1);
            completionPortHandle = new IntPtr(-1);
            CtsCompletionPortMonitor = new CancellationTokenSource();
            interfaceNotificationsContext = IntPtr.Zero;
            devHandleNotificationsContext = IntPtr.Zero;
            notificationCallback = DeviceNotificationsCallback;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposing)
            {
                return;
            }

            // Dispose releases the same resources as a stop. It does not cancel the monitor or
            // wait for tracked tasks.
            if (interfaceNotificationsContext != IntPtr.Zero)
            {
                interop.CallCmUnregisterNotification(interfaceNotificationsContext);
                interfaceNotificationsContext = IntPtr.Zero;
            }

            if (devHandleNotificationsContext != IntPtr.Zero)
            {
                interop.CallCmUnregisterNotification(devHandleNotificationsContext);
                devHandleNotificationsContext = IntPtr.Zero;
            }

            CloseHandle(completionPortHandle);
            completionPortHandle = new IntPtr(-1);
            CloseHandle(driverHandle);
            driverHandle = new IntPtr(-1);
        }

        /// <summary>
        /// Starts filter driver listening.
        /// </summary>
        /// <returns>
        /// True if successful. Returns false only in case of driver communitaction error. NOTE: Control device may not be
        /// present at the time of this function call. Service RUNNING state will be returned in case the control device
        /// is not detected on time. In this case makesure the control device is present before using BT discovery.
        /// This function is initiated only once from the service worker.
        /// </returns>
        public Task<bool> StartFilterDriverListener()
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Starting filter driver notification listener...");
            }

            lock (startedMutex)
            {
                if (started)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Listener already started...");
                    }

                    return Task.FromResult(true);
                }

                etlLogger.Start();
                // The tracked task is returned to the caller, so the result from
                // DiscoverHpPairDevice is what the start reports. started is set inside the lock
                // before discovery can clear it.
                var discovery = tasksTracker.Add(Task.Run(DiscoverHpPairDevice));
                started = true;
                return (Task<bool>)discovery;
            }
        }

        public void StopFilterDriverListener()
        {
            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Stopping filter driver notification listener...");
            }

            lock (startedMutex)
            {
                if (!started)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Filter driver notification listener already stopped...");
                    }

                    return;
                }

                // The order matters. Unregister callbacks first, so no arrival reopens the device.
                // Then wake the monitor, and only then close the port and driver handles.
                // WaitForAllTasksToComplete runs last, once every task has been given a reason to
                // end.
                try
                {
                    if (interfaceNotificationsContext != IntPtr.Zero)
                    {
                        interop.CallCmUnregisterNotification(interfaceNotificationsContext);
                        interfaceNotificationsContext = IntPtr.Zero;
                    }

                    if (devHandleNotificationsContext != IntPtr.Zero)
                    {
                        interop.CallCmUnregisterNotification(devHandleNotificationsContext);
                        devHandleNotificationsContext = IntPtr.Zero;
                    }

                    StopListeningHpPairNotifications();
                    CloseHandle(completionPortHandle);
                    completionPortHandle = new IntPtr(-1);
                    CloseHandle(driverHandle);
                    driverHandle = new IntPtr(-1);
                    deviceName = string.Empty;
                    lowerFiltersSettingWatchdog.Stop();
                    tasksTracker.WaitForAllTasksToComplete(ShutdownTimeouts.DfuExecutionBackgroundService);
                    started = false;
                }
                finally
                {
                    // This always runs, so the ETL session is stopped even if cleanup throws.
                    etlLogger.Stop();
                }
            }

            if (logger.IsEnabled(LogLevel.Information))
            {
                logger.LogInformation("Filter driver notification listener stopped.");
            }
        }

        public bool Started => started;

        /// <summary>
        /// Initialize monitoring for the HpPair device.
        /// </summary>
        /// <returns>
        /// True if we could register for HpPair device interface initialization event.
        /// </returns>
        private bool DiscoverHpPairDevice()
        {
            // Register device interface change event notification. This event informs us
            // if the control device is present and reading/modification is possible.
            if (!RegisterForDeviceInterfaceChange())
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Can't proceed without device discovery. Listener is stopped.");
                }

                lock (startedMutex)
                {
                    started = false;
                }

                return false;
            }

            // Discover if the control device is already present.
            if (!GetDeviceInterfaceList(hpPairControlInterface, out string[] list))
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("GetDeviceInterfaceList failed. Can't proceed. Stopping listener.");
                }

                lock (startedMutex)
                {
                    if (interfaceNotificationsContext != IntPtr.Zero)
                    {
                        interop.CallCmUnregisterNotification(interfaceNotificationsContext);
                        interfaceNotificationsContext = IntPtr.Zero;
                    }

                    started = false;
                }

                return false;
            }

            // Start monitoring for DFU shared lower filters setting changes.
            tasksTracker.Add(Task.Run(lowerFiltersSettingWatchdog.Start));

            // An absent device is not an error. Startup reports true, and the arrival callback
            // finishes the connection later.
            if (list.Length == 0)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Control device is not present. Waiting for interface arrival notification to start listener.");
                }

                return true;
            }

            // There should only be a single HpPair device instance.
            if (!OnHpPairDeviceDiscovered(list.Last()) && logger.IsEnabled(LogLevel.Warning))
            {
                logger.LogWarning("OnHpPairDeviceDiscovered failed. Relaying on device interface change event to initialize listener again.");
                return true;
            }

            return true;
        }

        /// <summary>
        /// Called when HpPair device has been discovered. Subscribes for <see cref="Interop.IOCTL_VALNENEX_DEVICE_PAIR_REQUESTED_NOTIFICATION"/>
        /// in the driver to allow listener for pair request event.
        /// </summary>
        /// <param name="newDeviceName">Newly detected HpPair device name.</param>
        /// <returns>
        /// True if successful.
        /// </returns>
        private bool OnHpPairDeviceDiscovered(string newDeviceName)
        {
            lock (startedMutex)
            {
                if (!started)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Listener has been stopped. New device name: {@NewDeviceName} will be ignored.",
                            newDeviceName);
                    }

                    return false;
                }

                // Only one control device is used at a time. A second arrival is ignored until
                // removal or stop clears deviceName.
                if (!string.IsNullOrWhiteSpace(deviceName))
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Device name already set: {@DdeviceName}. New device name: {@NewDeviceName} will be ignored.", deviceName, newDeviceName);
                    }

                    return false;
                }

                deviceName = newDeviceName;

                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Detected HpPair control device with name: {@DeviceName}. Using it for driver communication.", deviceName);
                }

                // Everything below runs under startedMutex. A concurrent stop or removal therefore
                // cannot close handles halfway through opening them.
                if (!OpenDeviceHandle())
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Error opening device. Starting listener failed. No notifications will be received.");
                    }

                    // deviceName is cleared on failure, so a later interface arrival can try this
                    // device again.
                    deviceName = string.Empty;
                    return false;
                }

                // Create IO completion port.
                if (!OpenCompletionPort())
                {
                    // Notifications will not work.
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Error opening completion port. Starting listener failed. No notifications will be received.");
                    }

                    deviceName = string.Empty;
                    return false;
                }

                // Register for query removal on the device handle. This is important for
                // the driver reload in case DFU wrapper fails to launch. In that case forced
                // service restart is issued which will result in query removal to for the device handle.
                // Driver will expect the device wrapper to resubscribe again. If the device wrapper is
                // launched by the user in this case it will see the query removal event and unregister the driver
                // allowing the driver to load. If the handle is not registered for the query removal the device
                // wrapper instance will fail to unregister for the device handle notification. Note that if this
                // registration fails we will continue because non wrapper devices apps will still be able to load
                // the driver, however DFU wrapper scenario will not be fully functional. Logger warning is printed
                // in that case.
                if (!RegisterForDeviceHandleChange(driverHandle))
                {
                    if (logger.IsEnabled(LogLevel.Warning))
                    {
                        logger.LogWarning("Failed to register for device query removal. Any changes to the BT device state will require reboot.");
                    }
                }

                // This is called inside the lock, after both handles and the removal registration
                // are in place.
                StartListeningHpPairNotifications();
                return true;
            }
        }

        private void OnDeviceRemoveRequested()
        {
            lock (startedMutex)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Remove device requested.");
                }

                // Removal is registered per handle. The registration is dropped here and made
                // again only when the interface arrives next and a new handle is opened.
                if (devHandleNotificationsContext != IntPtr.Zero)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Unregister notifications for device handle.");
                    }

                    // We are not going to receive more device handle change events.
                    interop.CallCmUnregisterNotification(devHandleNotificationsContext);
                    devHandleNotificationsContext = IntPtr.Zero;
                }

                // Stop listening for events and cancel the OS calls. Everything will be unlocked on the DFU wrapper now.
                StopListeningHpPairNotifications();

                CloseHandle(completionPortHandle);
                completionPortHandle = new IntPtr(-1);
                CloseHandle(driverHandle);
                driverHandle = new IntPtr(-1);
                // With deviceName cleared, the next interface arrival reconnects.
                deviceName = string.Empty;
            }
        }

        /// <summary>
        /// Opens device handle based on the device name eg. \\?.\HpPairDevice.
        /// </summary>
        /// <returns>true if successful.</returns>
        private bool OpenDeviceHandle()
        {
            var invalidHandle = new IntPtr(-1);

            // The handle is opened for read and write with shared read and write, as an existing
            // device (OPEN_EXISTING) with FILE_FLAG_OVERLAPPED. Overlapped mode is required for
            // both the pending IOCTLs and the completion port.
            driverHandle = interop.CallCreateFile(deviceName, 0xC0000000, 3, IntPtr.Zero, 3,
                0x40000000, IntPtr.Zero);
            if (driverHandle == invalidHandle)
            {
                var exception = new ControlDeviceUnavailable(interop.CallGetLastPInvokeError());

                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to create driver handle: {0} (0x{1:X}).", exception.Message, exception.HResult);
                }

                return false;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Created driver handle: {0}.", driverHandle.ToString());
            }

            return true;
        }

        /// <summary>
        /// Opens IO completion port. Callback functions are called in the context of the current thread.
        /// </summary>
        /// <returns>true if successful.</returns>
        private bool OpenCompletionPort()
        {
            var invalidHandle = new IntPtr(-1);

            // The port is bound to the driver handle with completion key 0 and default
            // concurrency, so every IOCTL completion on this handle is queued here.
            completionPortHandle = interop.CallCreateIoCompletionPort(driverHandle, IntPtr.Zero, 0, 0);
            if (completionPortHandle == invalidHandle)
            {
                var exception = new ControlDeviceUnavailable(interop.CallGetLastPInvokeError());

                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to create IO completion port: {0} (0x{1:X}).", exception.Message, exception.HResult);
                }

                // The driver handle was opened just before this call. It is closed here so a
                // failed start leaves both handles at -1 for the next interface arrival.
                if (!interop.CallCloseHandle(driverHandle))
                {
                    var closeException = new Win32Exception(interop.CallGetLastPInvokeError());

                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Failed to close driver handle: {0} ({1}).", closeException.Message, closeException.HResult);
                    }
                }

                driverHandle = invalidHandle;
                return false;
            }

            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Created completion port handle: {0}.", completionPortHandle.ToString());
            }

            return true;
        }

        private void StartListeningHpPairNotifications()
        {
            // A new source is created on each start, because a source cancelled by an earlier
            // removal or stop cannot be reset. The monitor is handed this source and this port,
            // so a monitor that wakes after the next start still sees its own cancelation.
            var monitor = CtsCompletionPortMonitor = new CancellationTokenSource();
            var port = completionPortHandle;
            // The task will end only after the cancelation signal has been requested.
            tasksTracker.Add(Task.Run(() => MonitorCompletionPort(monitor, port)));

            // Mark for completion in N requests.
            for (int i = 0; i < NumberOfConcurrentEvents; i++)
            {
                RegisterHpPairNotificationCallback(i);
            }
        }

        private unsafe void StopListeningHpPairNotifications()
        {
            // Monitoring completion queue will stop after cancelation request.
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Stop monitoring device completion queue.");
            }

            // Stop can be reached from StopFilterDriverListener, OnDeviceRemoveRequested and the
            // monitor's own error paths. This check keeps a second call from posting another
            // cancelation packet.
            if (CtsCompletionPortMonitor.IsCancellationRequested)
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Cancelation of HpPair notifications already requested.");
                }

                return;
            }

            // Cancellation is set before the packet is posted, so the monitor sees
            // IsCancellationRequested as soon as it wakes on that packet.
            CtsCompletionPortMonitor.Cancel();

            var invalidHandleValue = new IntPtr(-1);

            // If no completion port exists, no monitor was started for it, so there is nothing to
            // wake.
            if (completionPortHandle == invalidHandleValue)
            {
                if (logger.IsEnabled(LogLevel.Warning))
                {
                    logger.LogWarning("HpPair notification are not active. Nothing to be done.");
                }

                return;
            }

            // We have an active HpPair notification handle (we are listening for pair requests).
            // App is called for termination or service is asked to stop. Send a listener cancelation
            // requests down the completion port channel to notify the listening thread to end.

            var overlapped = new Overlapped();
            // The cancelation packet is built like a real request, so the monitor can free it with
            // the same CallFree path. Its RequestId of -1 is never re-armed.
            var ioAsyncResult = new DeviceIoControlAsyncResult
            {
                Buffer = new byte[9],
                RequestId = CancelationRequestId
            };
            overlapped.AsyncResult = ioAsyncResult;

            // Pack the Overlapped, converting it into a NativeOverlapped structure.
            var packedOverlapped = overlapped.UnsafePack(null, ioAsyncResult.Buffer);
            var packedOverlappedPtr = (IntPtr)packedOverlapped;

            uint bytesTransferred = 0;
            uint completionKey = 9;

            // If posting fails, the monitor stays blocked in GetQueuedCompletionStatus until the
            // port handle is closed by the caller.
            if (!interop.CallPostQueuedCompletionStatus(completionPortHandle, completionKey, bytesTransferred, packedOverlappedPtr))
            {
                var sendCancelationException = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to post cancelation request: {0} ({1}).", sendCancelationException.Message, sendCancelationException.HResult);
                }
            }
        }

        private bool CloseHandle(nint handle)
        {
            if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug("Closing handle: {0}.", handle.ToString());
            }

            var result = true;
            var invalidHandle = new IntPtr(-1);

            // Handles that are already invalid count as closed successfully.
            if (handle != invalidHandle && !interop.CallCloseHandle(handle))
            {
                var lastError = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to close handle: {0} ({1}).", lastError.Message, lastError.HResult);
                }

                result = false;
            }

            return result;
        }

        /// <summary>
        /// Monitors completion queue for notification from the driver
        /// </summary>
        private unsafe void MonitorCompletionPort(CancellationTokenSource monitor, nint port)
        {
            while (true)
            {
                // Obtains the result of the I/O operation
                var lpCompletionKey = 0u;
                var lpBytesTransferred = 0u;
                NativeOverlapped* packedOverlapped = null;
                // GetQueuedCompletionStatus writes the NativeOverlapped pointer through this
                // address. When no packet was dequeued, the pointer stays null and nothing is
                // freed.
                var packedOverlappedPtr = new IntPtr(&packedOverlapped);

                // Will return after the cancelation request has been posted for this port or if we receive any notification from the driver.
                var result = interop.CallGetQueuedCompletionStatus(port,
                    out lpBytesTransferred, out lpCompletionKey, packedOverlappedPtr, unchecked((uint)-1));

                IntPtr lpOverlapped = new IntPtr(packedOverlapped);

                // Cancellation is checked before the result and before unpacking. A packet posted
                // by StopListeningHpPairNotifications, or any completion that arrives after a
                // stop, ends the loop instead of being parsed as a pair request.
                if (monitor.IsCancellationRequested)
                {
                    if (logger.IsEnabled(LogLevel.Information))
                    {
                        logger.LogInformation("Cancel was requested. Stopping monitoring.");
                    }

                    if (lpOverlapped != IntPtr.Zero)
                    {
                        overlappedWrapper.CallFree(lpOverlapped);
                    }

                    return;
                }

                if (!result)
                {
                    var exception = new Win32Exception(interop.CallGetLastPInvokeError());
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("GetQueuedCompletionStatus failed: {0} ({1}). Notification monitoring is stopping.", exception.Message, exception.HResult);
                    }

                    // This marks the monitor as cancelled, so the stop that follows skips posting
                    // a cancelation packet to a loop that has already ended.
                    monitor.Cancel();

                    if (lpOverlapped != IntPtr.Zero)
                    {
                        overlappedWrapper.CallFree(lpOverlapped);
                    }

                    // Stopping can't be started on this thread.
                    _ = Task.Run(StopFilterDriverListener);

                    return;
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Completion received. Bytes read: {0}, completion key: {1}.", lpBytesTransferred,
                        lpCompletionKey);
                }

                // Unpack the NativeOverlapped structure, converting it into a managed Overlapped object.
                var overlapped = overlappedWrapper.CallUnpack(lpOverlapped);
                // Only packets packed by this class carry a DeviceIoControlAsyncResult. Without
                // one, the packet cannot be re-armed or decoded, so monitoring ends.
                if (overlapped.AsyncResult == null)
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Error AsyncResult is empty. Notification monitoring is stopping.");
                    }

                    monitor.Cancel();
                    overlappedWrapper.CallFree(lpOverlapped);

                    // Stopping can't be started on this thread.
                    _ = Task.Run(StopFilterDriverListener);

                    return;
                }

                var ioAsyncResult = (DeviceIoControlAsyncResult)overlapped.AsyncResult;

                // Re-subscribe and keep listening
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Registering back requestId: {0}.", ioAsyncResult.RequestId);
                }

                // The slot is re-armed before the payload is processed, so the driver keeps
                // NumberOfConcurrentEvents requests pending while this completion is decoded and
                // reported. The same RequestId is reused, so each slot stays within the 0 to
                // NumberOfConcurrentEvents range.
                RegisterHpPairNotificationCallback(ioAsyncResult.RequestId);

                // Process notification
                var macAddress = PayloadProcessor.MacAddressFromPayload(ioAsyncResult.Buffer);
                var deviceId = PayloadProcessor.DeviceIdFromPayload(ioAsyncResult.Buffer);
                var btDevType = PayloadProcessor.DeviceBluetoothTypeFromPayload(ioAsyncResult.Buffer);

                // An empty MAC means the payload could not be parsed. The slot was already
                // re-armed above, so only this buffer is dropped.
                if (string.IsNullOrWhiteSpace(macAddress))
                {
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError("Notification with invalid data received. Can't notify device. Data: {0}", ioAsyncResult.Buffer);
                    }

                    overlappedWrapper.CallFree(lpOverlapped);
                    continue;
                }

                // The driver reports devices that are already paired as well; only unpaired
                // devices raise OnDeviceInitiatedPairing.
                var isBtDevicedPaired = IsBtDevicePaired(ioAsyncResult.Buffer);
                if (isBtDevicedPaired)
                {
                    if (logger.IsEnabled(LogLevel.Debug))
                    {
                        logger.LogDebug("Device with: mac: {0}, devId: {1} is already paired. No notification is going to be sent.",
                            macAddress,
                            deviceId);
                    }

                    overlappedWrapper.CallFree(lpOverlapped);
                    continue;
                }

                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Valnenex device requested pair: mac: {0}, devId: {1}, BT type: {2}.", macAddress, deviceId, btDevType);
                }

                // Report.
                OnDeviceInitiatedPairing?.Invoke(new DetectedBluetoothDevice()
                {
                    deviceId = deviceId,
                    macAddress = macAddress,
                    devBtType = btDevType,
                });

                overlappedWrapper.CallFree(lpOverlapped);
            }
        }

        private unsafe void RegisterHpPairNotificationCallback(int requestIndex)
        {
            // The valid range of request ids is 0 to NumberOfConcurrentEvents.
            // CancelationRequestId (-1) falls outside it, so a cancelation packet is never
            // re-queued to the driver.
            if (requestIndex < 0 || requestIndex > NumberOfConcurrentEvents)
            {
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Invalid request index: {0}.", requestIndex);
                }

                return;
            }

            var overlapped = new Overlapped();
            var ioAsyncResult = new DeviceIoControlAsyncResult
            {
                Buffer = new byte[9],
                RequestId = requestIndex
            };
            overlapped.AsyncResult = ioAsyncResult;

            // Pack the Overlapped, converting it into a NativeOverlapped structure.
            var packedOverlapped = overlapped.UnsafePack(null, ioAsyncResult.Buffer);
            var packedOverlappedPtr = (IntPtr)packedOverlapped;

            int bytesTransferred = 0;
            // The IOCTL stays pending in the driver until a pair request arrives. When it
            // completes, the 9-byte buffer pinned by UnsafePack has been filled, and the same
            // packed overlapped comes back through MonitorCompletionPort.
            bool ioctlSucceeded = interop.CallDeviceIoControl(driverHandle, Interop.IOCTL_VALNENEX_DEVICE_PAIR_REQUESTED_NOTIFICATION, IntPtr.Zero, 0,
                ioAsyncResult.Buffer, 9, ref bytesTransferred, packedOverlappedPtr);

            int error = interop.CallGetLastPInvokeError();
            // ERROR_IO_PENDING is the normal result of an overlapped DeviceIoControl whose
            // request the driver has queued. A synchronous success also posts a completion. A
            // failure with any other code means no completion will be posted for this packet, so
            // the packed overlapped must be freed here or it leaks together with its pinned buffer.
            if (!ioctlSucceeded && error != (int)Win32ErrorCodes.ERROR_IO_PENDING)
            {
                var exception = new Win32Exception(error);
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError("Failed to send IOCTL to driver: {0:X} - {1}.", error, exception.Message);
                }

                overlappedWrapper.CallFree(packedOverlappedPtr);
            }
        }

        /// <summary>
        /// Handles device interface and device handle change notifications. Interface arrival starts the
        /// listener on the discovered control device, query removal of the device handle releases it.
        /// </summary>
        /// <param name="hNotify">notification handle</param>
        /// <param name="context">context</param>
        /// <param name="action">action</param>
        /// <param name="eventDataPtr">action specific data</param>
        /// <param name="eventDataSize">dta size</param>
        /// <returns>0 on success</returns>
        private int DeviceNotificationsCallback(nint hNotify, nint context, Interop.CmNotifyAction action, nint eventDataPtr, int eventDataSize)
        {
            // Only filterType is read from the event data. It decides whether this is the
            // interface registration or the handle registration.
            var eventData = Marshal.PtrToStructure<Interop.CmNotifyEventData>(eventDataPtr);

            // Are we handling device interface or device handle event.
            if (eventData.filterType == Interop.CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE)
            {
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug("Interface: {@Action}, {@FilterType}.", action, eventData.filterType);
                }

                // Device interface reported or removed.
                switch (action)
                {
                    case Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL:
                        // The arrival event is used only as a trigger. The device name is read
                        // again from the present-interface list, so the result matches what
                        // DiscoverHpPairDevice would get.
                        if (!GetDeviceInterfaceList(hpPairControlInterface, out string[] deviceList) || deviceList.Length == 0)
                        {
                            if (logger.IsEnabled(LogLevel.Error))
                            {
                                logger.LogError("Interface arrived but failed to obtain device name. Can't listen for HpPair notifications.");
                            }

                            return 0;
                        }

                        // There should only be a single HpPair device instance.
                        OnHpPairDeviceDiscovered(deviceList.Last());
                        break;
                    default:
                        break;
                }
            }
            else if (eventData.filterType == Interop.CmNotifyFilterType.CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE)
            {
                // Note that other events are available such as remove_complete or pending close. It is not clear if any action is needed
                // for a different events that we are currently handling.
                if (logger.IsEnabled(LogLevel.Debug))
                {
                    logger.LogDebug($"Handle: {action}, {eventData.filterType}.");
                }

                // Handle notification for our driver device specified.
                switch (action)
                {
                    case Interop.CmNotifyAction.CM_NOTIFY_ACTION_DEVICEQUERYREMOVE:
                        if (logger.IsEnabled(LogLevel.Debug))
                        {
                            logger.LogDebug("Device removal requested.");
                        }

                        // The work is moved off the Configuration Manager callback thread.
                        // Unregistering a notification from inside its own callback can block.
                        tasksTracker.Add(Task.Run(OnDeviceRemoveRequested));
                        break;
                    default:
                        break;
                }
            }
            else if (logger.IsEnabled(LogLevel.Debug))
            {
                logger.LogDebug($"Unhandled notification: {action}, {eventData.filterType}.");
            }

            return 0;
        }

        /// <summary>
        /// Asks the first radio about the address in payload bytes 0-5 (least significant first);
        /// the device is paired when the radio knows it as authenticated.
        /// </summary>
        private bool IsBtDevicePaired(byte[] payload)
        {
            var findRadioParams = new Interop.BluetoothFindRadioParams();
            if (interop.CallBluetoothFindFirstRadio(ref findRadioParams, out nint radioHandle) == IntPtr.Zero)
            {
                return false;
            }

            var deviceInfo = new Interop.BluetoothDeviceInfo();
            for (int i = 5; i >= 0; i--)
            {
                deviceInfo.address = deviceInfo.address << 8 | payload[i];
            }

            var paired = interop.CallBluetoothGetDeviceInfo(radioHandle, ref deviceInfo) == Interop.ERROR_SUCCESS && deviceInfo.fAuthenticated;
            CloseHandle(radioHandle);
            return paired;
        }

        private bool GetDeviceInterfaceList(Guid interfaceClassGuid, out string[] interfacesList)
        {
            Interop.Configret cr = Interop.Configret.CR_SUCCESS;
            byte[]? buffer = null;
            uint bufferCharLength = 0;
            interfacesList = Array.Empty<string>();
            // The list can grow between the size query and the fetch. CR_BUFFER_SMALL repeats both
            // calls with a new size.
            do
            {
                cr = interop.CallCmGetDeviceInterfaceListSize(out bufferCharLength, interfaceClassGuid, null, Interop.CmGetDeviceInterfaceList.CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
                if (cr != Interop.Configret.CR_SUCCESS)
                {
                    var exception = new Win32Exception(interop.CallGetLastPInvokeError());
                    if (logger.IsEnabled(LogLevel.Error))
                    {
                        logger.LogError($"Couldn't obtain interface list size: {exception.Message}, 0x{exception.NativeErrorCode:X}.");
                    }

                    return false;
                }

                // Because buffer is byte array we need to use our own variable to allocate buffer of the same character length.
                // unsafe casting does not work here as the memory offset are not equal because size of unicode char and byte are different (2:1).
                buffer = new byte[bufferCharLength * Unsafe.SizeOf<char>()];
                cr = interop.CallCmGetDeviceInterfaceList(interfaceClassGuid, null, buffer, (uint)buffer.Length, Interop.CmGetDeviceInterfaceList.CM_GET_DEVICE_INTERFACE_LIST_PRESENT);
            }
            while (cr == Interop.Configret.CR_BUFFER_SMALL);

            if (cr != Interop.Configret.CR_SUCCESS)
            {
                var exception = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogDebug($"Couldn't obtain control device interface: {exception.Message}, 0x{exception.NativeErrorCode:X}.");
                }

                return false;
            }

            // Convert bytes to string split by '\0' values to obtain a list of device names.
            interfacesList = Encoding.Unicode.GetString(buffer).Split('\0')
                .Where(s => !String.IsNullOrEmpty(s))
                .ToArray();
            return true;
        }

        /// <summary>
        /// Registers for notifications through device interface API.
        /// </summary>
        /// <returns>True if successful.</returns>
        private bool RegisterForDeviceInterfaceChange()
        {
            var filter = new Interop.CmNotifyFilter(hpPairControlInterface);
            return RegisterForDeviceChange(filter, out interfaceNotificationsContext);
        }

        /// <summary>
        /// Registers for query remove using the device handle.
        /// </summary>
        /// <param name="deviceHandle">Device handle to follow.</param>
        /// <returns>True if succesful.</returns>
        private bool RegisterForDeviceHandleChange(nint deviceHandle)
        {
            var filter = new Interop.CmNotifyFilter(deviceHandle);
            return RegisterForDeviceChange(filter, out devHandleNotificationsContext);
        }

        private unsafe bool RegisterForDeviceChange(Interop.CmNotifyFilter filter, out nint contextHandle)
        {
            // notificationCallback is stored in a field, so the delegate handed to native code
            // stays reachable for as long as the registration exists. The filter is passed by
            // address and only needs to live for the duration of the call.
            var notifyResult = interop.CallCmRegisterNotification(new IntPtr(&filter), IntPtr.Zero, notificationCallback, out contextHandle);
            if (notifyResult != Interop.Configret.CR_SUCCESS)
            {
                Win32Exception exception = new Win32Exception(interop.CallGetLastPInvokeError());
                if (logger.IsEnabled(LogLevel.Error))
                {
                    logger.LogError($"Error occurred while registering for device notifications 0x{notifyResult:X} - {exception.Message} 0x{exception.NativeErrorCode:X}");
                }

                // The context is reset to zero, so cleanup code never unregisters a failed
                // registration.
                contextHandle = IntPtr.Zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Custom unique interface class of "{e042db47-ce90-449c-a35c-3f7fac46ab8c}".
        /// Our driver creates an instance of this device. Device name discovered by listening for
        /// the device interface arrival event can be used for driver communication.
        /// </summary>
        private static readonly Guid hpPairControlInterface = new Guid("e042db47-ce90-449c-a35c-3f7fac46ab8c");
    }
}
