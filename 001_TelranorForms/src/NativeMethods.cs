/*
 * Declares the user32 calls and structure needed to find a window by its caption and send it
 * WM_COPYDATA with a COPYDATASTRUCT.
 */
using System;
using System.Runtime.InteropServices;

namespace Telranor.Forms
{
    internal static class NativeMethods
    {
        public const int WM_COPYDATA = 0x004A;

        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }

        /// <summary>
        /// Passing IntPtr.Zero as className matches a window by caption alone, whatever its class.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindow", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr FindWindowByCaption(IntPtr className, string windowName);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
