using System.Runtime.InteropServices;
using System.Text;

namespace LensControlService.SystemInformation
{
    /// <summary>
    /// What macOS's CoreFoundation tells of this program.
    /// </summary>
    public interface IMacOSCoreFoundationInterop
    {
        /// <summary>
        /// When the program's main bundle was created, that is installed; throws where CoreFoundation
        /// can't tell its path.
        /// </summary>
        DateTime GetAppInstallDate();
    }

    public class MacOSCoreFoundationInterop : IMacOSCoreFoundationInterop
    {
        // Found by the system's framework search on macOS.
        private const string CoreFoundation = "CoreFoundation.framework/CoreFoundation";
        private const int MaxPathLength = 1024;

        [DllImport(CoreFoundation)]
        private static extern IntPtr CFBundleGetMainBundle();

        [DllImport(CoreFoundation)]
        private static extern IntPtr CFBundleCopyBundleURL(IntPtr bundle);

        [DllImport(CoreFoundation)]
        [return: MarshalAs(UnmanagedType.U1)]
        private static extern bool CFURLGetFileSystemRepresentation(IntPtr url, [MarshalAs(UnmanagedType.U1)] bool resolveAgainstBase, byte[] buffer, nint maxBufLen);

        [DllImport(CoreFoundation)]
        private static extern void CFRelease(IntPtr cf);

        public DateTime GetAppInstallDate()
        {
            // The main bundle is CoreFoundation's to keep; the URL is a copy and is released here.
            var bundle = CFBundleGetMainBundle();
            var url = bundle == IntPtr.Zero ? IntPtr.Zero : CFBundleCopyBundleURL(bundle);
            if (url == IntPtr.Zero)
            {
                throw new InvalidOperationException("There is no main bundle URL");
            }

            try
            {
                var path = new byte[MaxPathLength];
                if (!CFURLGetFileSystemRepresentation(url, true, path, path.Length))
                {
                    throw new InvalidOperationException("The main bundle's URL has no file system path");
                }

                return Directory.GetCreationTime(Encoding.UTF8.GetString(path, 0, Array.IndexOf(path, (byte)0)));
            }
            finally
            {
                CFRelease(url);
            }
        }
    }
}
