/*
 * Declares user32 window functions and the text message IDs through P/Invoke; Unicode on
 * FindWindow binds its wide-character form.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace FetchIT.Core
{
    /// <summary>The user32 calls that the connectors make.</summary>
    public static class Win32Common
    {
        public const uint WM_GETTEXT = 0x000D;
        public const uint WM_GETTEXTLENGTH = 0x000E;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, int lParam);

        /// <summary>
        /// With WM_GETTEXT, wParam is the buffer size in characters, so the StringBuilder needs
        /// capacity for the length that WM_GETTEXTLENGTH gives plus the terminating null.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, int wParam, StringBuilder lParam);
    }
}
