/*
 * Implements IAsyncResult with privately set state, plus a writable Buffer and RequestId for a
 * device I/O control request. Buffer starts as an empty array rather than null.
 */
using System;
using System.Threading;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public class DeviceIoControlAsyncResult : IAsyncResult
    {
        public bool IsCompleted { get; private set; }

        public WaitHandle AsyncWaitHandle { get; private set; }

        public object AsyncState { get; private set; }

        public bool CompletedSynchronously { get; private set; } 

        public byte[] Buffer { get; set; } = Array.Empty<byte>();
        
        public int RequestId { get; set; }
    }
}
