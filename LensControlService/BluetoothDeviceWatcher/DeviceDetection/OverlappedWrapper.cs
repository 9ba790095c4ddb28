/*
 * Forwards to Overlapped.Unpack and Overlapped.Free, casting the IntPtr to NativeOverlapped*, so
 * holders of IOverlappedWrapper need no unsafe pointers themselves.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public class OverlappedWrapper : IOverlappedWrapper
    {
        public unsafe Overlapped CallUnpack([In] IntPtr pNativeOverlapped)
        {
            return Overlapped.Unpack((NativeOverlapped*)pNativeOverlapped);
        }

        public unsafe void CallFree([In] IntPtr pNativeOverlapped)
        {
            Overlapped.Free((NativeOverlapped*)pNativeOverlapped);
        }
    }
}
