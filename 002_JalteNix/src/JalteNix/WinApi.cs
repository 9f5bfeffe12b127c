/*
 * Declares the Windows calls the program makes: idle time from user32's GetLastInputInfo, a
 * network check from sensapi's IsNetworkAlive, a window's handle and bringing it to the
 * foreground, and shell32's folder custom settings. Where the native call needs a struct's size
 * field set before the call, the public wrapper fills it in.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace JalteNix
{
    /// <summary>
    /// The Windows calls the program makes.
    /// </summary>
    public static class WinApi
    {
        [StructLayout(LayoutKind.Sequential)]
        struct LASTINPUTINFO
        {
            /// <summary>
            /// The call reads this field as the size of the struct, so it must be set first.
            /// </summary>
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        /// <summary>
        /// Milliseconds since the user last touched keyboard or mouse.
        /// </summary>
        public static uint GetIdleTimeMs()
        {
            var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf(typeof(LASTINPUTINFO)) };
            GetLastInputInfo(ref info);
            // Both values count milliseconds since boot in 32 bits, and the unsigned subtraction
            // wraps: with TickCount wrapped to 5 and dwTime at 0xFFFFFFF0, the result is 21.
            return (uint)Environment.TickCount - info.dwTime;
        }

        [DllImport("sensapi.dll", SetLastError = true)]
        static extern bool IsNetworkAlive(out int flags);

        /// <summary>
        /// Throws MissingMethodException where the system has no such check.
        /// </summary>
        public static bool IsConnectedToInternet()
        {
            try
            {
                int flags;
                // SetLastError = true makes GetLastWin32Error report this call; the result is true
                // only if the call succeeds and leaves no error code.
                return IsNetworkAlive(out flags) && Marshal.GetLastWin32Error() == 0;
            }
            catch (TypeLoadException ex)
            {
                // A missing sensapi entry point reaches callers as a MissingMethodException.
                throw new MissingMethodException(ex.Message);
            }
        }

        public static IntPtr GetWindowHandle(Window w)
        {
            // WindowInteropHelper.Handle is IntPtr.Zero until the window's native window exists.
            return new WindowInteropHelper(w).Handle;
        }

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Unicode matches the wide-string entry point, so the string fields are marshaled as
        /// UTF-16.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct LPSHFOLDERCUSTOMSETTINGS
        {
            public uint dwSize;
            public uint dwMask;
            public IntPtr pvid;
            public string pszWebViewTemplate;
            public uint cchWebViewTemplate;
            public string pszWebViewTemplateVersion;
            public string pszInfoTip;
            public uint cchInfoTip;
            public IntPtr pclsid;
            public uint dwFlags;
            public string pszIconFile;
            public uint cchIconFile;
            public int iIconIndex;
            public string pszLogo;
            public uint cchLogo;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHGetSetFolderCustomSettings")]
        static extern uint SHGetSetFolderCustomSettingsNative(ref LPSHFOLDERCUSTOMSETTINGS pfcs, string pszPath, uint dwReadWrite);

        /// <summary>
        /// 1 reads (FCS_READ), 2 writes (FCS_FORCEWRITE); the size field is filled in here.
        /// </summary>
        public static uint SHGetSetFolderCustomSettings(ref LPSHFOLDERCUSTOMSETTINGS pfcs, string pszPath, uint dwReadWrite)
        {
            // The size is filled in for every call, so callers cannot forget it.
            pfcs.dwSize = (uint)Marshal.SizeOf(typeof(LPSHFOLDERCUSTOMSETTINGS));
            return SHGetSetFolderCustomSettingsNative(ref pfcs, pszPath, dwReadWrite);
        }
    }
}
