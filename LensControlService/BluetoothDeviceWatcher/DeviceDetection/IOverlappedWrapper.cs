/*
 * Puts unpacking and freeing a native overlapped pointer, passed as IntPtr, behind an injectable
 * interface.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection
{
    public interface IOverlappedWrapper
    {
        Overlapped CallUnpack([In] IntPtr pNativeOverlapped);
        void CallFree([In] IntPtr pNativeOverlapped);
    }
}
