/*
 * Listens for Windows session changes through a hidden window whose message loop runs on a
 * dedicated background STA thread. That thread registers a window class, creates the window,
 * subscribes it to WTS notifications and pumps messages. WindowProc turns session-change messages
 * into the four events, which are raised on that thread. ShutdownWindow posts WM_CLOSE from the
 * caller's thread; default handling then destroys the window, WM_DESTROY unregisters and posts
 * quit, and the loop ends.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using EventArgs = System.EventArgs;
using EventHandler = System.EventHandler;

namespace SessionEventMonitor
{
    public class SessionWindow : global::SessionEventMonitor.Interfaces.ISessionWindow
    {
        public event EventHandler SessionLogin = delegate { };
        public event EventHandler SessionLogout = delegate { };
        public event EventHandler SessionLock = delegate { };
        public event EventHandler SessionUnlock = delegate { };
        private readonly ILogger<SessionWindow> logger;

        /// <summary>
        /// The window thread writes this field, and ShutdownWindow reads and clears it from another
        /// thread. Zero means there is no live window or shutdown was already requested.
        /// </summary>
        private IntPtr windowHandle = IntPtr.Zero;
        private Thread? windowThread;
        /// <summary>
        /// Native code keeps only the function pointer, so the delegate is held in a field. Without
        /// this reference it could be collected while window messages still call through that
        /// pointer.
        /// </summary>
        private WndProcDelegate wndProcDelegate;

        // Import WTS API for session notifications
        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr CreateWindowEx(
            int dwExStyle, string lpClassName, string lpWindowName,
            int dwStyle, int x, int y, int nWidth, int nHeight,
            IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll")]
        private static extern IntPtr DefWindowProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool GetMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

        [DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);

        [DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG lpMsg);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern ushort RegisterClass(ref WNDCLASS lpWndClass);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern void PostQuitMessage(int nExitCode);

        private const int WM_DESTROY = 0x0002;
        private const int WM_CLOSE = 0x0010;

        // Window message constants
        private const int WM_WTSSESSION_CHANGE = 0x02B1;
        private const int WTS_SESSION_LOGON = 0x5;
        private const int WTS_SESSION_LOGOFF = 0x6;
        private const int WTS_SESSION_LOCK = 0x7;
        private const int WTS_SESSION_UNLOCK = 0x8;
        /// <summary>
        /// This flag for WTSRegisterSessionNotification asks for changes in every session, not only
        /// the session that owns the window.
        /// </summary>
        private const int NOTIFY_FOR_ALL_SESSIONS = 1;

        // Message structure
        [StructLayout(LayoutKind.Sequential)]
        private struct MSG
        {
            public IntPtr hwnd;
            public uint message;
            public IntPtr wParam;
            public IntPtr lParam;
            public uint time;
            public int pt_x;
            public int pt_y;
        }

        // Window class structure
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASS
        {
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra;
            public int cbWndExtra;
            public IntPtr hInstance;
            public IntPtr hIcon;
            public IntPtr hCursor;
            public IntPtr hbrBackground;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszMenuName;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string lpszClassName;
        }

        // Window procedure delegate
        private delegate IntPtr WndProcDelegate(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

        public SessionWindow(ILogger<SessionWindow> logger)
        {
            this.logger = logger;
        }
        public void StartWindow()
        {
            // Run window creation in a separate thread to avoid blocking
            windowThread = new Thread(CreateHiddenWindow)
            {
                IsBackground = true
            };
            // The apartment state must be set before Start; the window and its message loop live
            // entirely on this thread.
            windowThread.SetApartmentState(ApartmentState.STA);
            windowThread.Start();
        }
        /// <summary>
        /// Asks the window thread to close the window and clears the handle; a second call does
        /// nothing because the handle is already zero.
        /// </summary>
        public void ShutdownWindow()
        {
            if (windowHandle != IntPtr.Zero)
            {
                // WM_CLOSE reaches WindowProc on the window thread, where DefWindowProc destroys
                // the window, which triggers WM_DESTROY and the quit that ends the loop.
                PostMessage(windowHandle, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
                // The handle is cleared before the window thread has processed the close, so from
                // here on it no longer reflects the window's real state.
                windowHandle = IntPtr.Zero;
            }
        }


        /// <summary>
        /// Runs on the thread started by StartWindow and blocks there until the message loop ends.
        /// </summary>
        public void CreateHiddenWindow()
        {
            wndProcDelegate = WindowProc; // Store delegate reference

            WNDCLASS wc = new WNDCLASS
            {
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(wndProcDelegate),
                lpszClassName = "HiddenSessionMonitorWindow"
            };

            RegisterClass(ref wc);

            // No parent, zero size and no visible style give a window that never appears but still
            // receives messages sent to its handle.
            windowHandle = CreateWindowEx(0, wc.lpszClassName, "Hidden Window", 0, 0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

            // On failure the thread exits without a loop, so no events are raised and
            // ShutdownWindow finds a zero handle.
            if (windowHandle == IntPtr.Zero)
            {
                logger.LogError("Failed to create hidden window.");
                return;
            }
            logger.LogInformation("Hidden window created. Listening for session events...");
            WTSRegisterSessionNotification(windowHandle, NOTIFY_FOR_ALL_SESSIONS);

            // A zero window filter pumps every message for this thread; GetMessage returns false
            // when WM_QUIT arrives, which ends the loop.
            while (GetMessage(out MSG msg, IntPtr.Zero, 0, 0))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }

            // Reached only after the loop ends; WM_DESTROY has normally unregistered already.
            WTSUnRegisterSessionNotification(windowHandle);
            logger.LogInformation("Hidden window closed.");
        }

        private IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_WTSSESSION_CHANGE)
            {
                // For this message wParam holds the reason code. For example, 7 is a lock, which
                // HandleSessionChange maps to SessionLock. lParam, the session id, is ignored.
                int reason = wParam.ToInt32();
                HandleSessionChange(reason);
            }
            else if (msg == WM_DESTROY)
            {
                // Unregistering first stops notifications for a handle that is being destroyed;
                // PostQuitMessage(0) queues WM_QUIT so GetMessage returns false.
                WTSUnRegisterSessionNotification(hwnd);
                PostQuitMessage(0);
            }
            // Every message, handled or not, still goes to DefWindowProc, and that is what turns
            // WM_CLOSE into window destruction.
            return DefWindowProc(hwnd, msg, wParam, lParam);
        }

        /// <summary>
        /// Events fire synchronously on the window thread, so a slow subscriber delays further
        /// message processing. Reason codes outside these four raise nothing and log nothing.
        /// </summary>
        private void HandleSessionChange(int reason)
        {
            switch (reason)
            {
                case WTS_SESSION_LOGOFF:
                    logger.LogInformation($"Session logoff.");
                    SessionLogout?.Invoke(this, EventArgs.Empty);
                    break;
                case WTS_SESSION_LOGON:
                    logger.LogInformation($"Session logon.");
                    SessionLogin?.Invoke(this, EventArgs.Empty);
                    break;
                case WTS_SESSION_LOCK:
                    logger.LogInformation($"Session Locked.");
                    SessionLock?.Invoke(this, EventArgs.Empty);
                    break;
                case WTS_SESSION_UNLOCK:
                    logger.LogInformation($"Session Unlocked.");
                    SessionUnlock?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
    }
}
