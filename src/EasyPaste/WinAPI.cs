using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EasyPaste
{
    /// <summary>
    /// Window, keyboard and clipboard calls used to paste into another program's window.
    /// </summary>
    public static class WinAPI
    {
        public const uint KEYEVENTF_KEYUP = 0x0002;

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        public static void ClearClipboard()
        {
            Clipboard.Clear();
        }

        /// <summary>
        /// An empty text leaves the clipboard cleared, since the clipboard refuses empty text.
        /// </summary>
        public static void SetClipboardText(string text, TextDataFormat format)
        {
            if (!string.IsNullOrEmpty(text))
            {
                Clipboard.SetText(text, format);
            }
        }

        /// <summary>
        /// Brings the window to the front, then presses Ctrl+V.
        /// </summary>
        public static void PasteClipboardToWindow(IntPtr hWnd)
        {
            SetForegroundWindow(hWnd);
            keybd_event((byte)Keys.ControlKey, 0, 0, UIntPtr.Zero);
            keybd_event((byte)Keys.V, 0, 0, UIntPtr.Zero);
            keybd_event((byte)Keys.V, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
            keybd_event((byte)Keys.ControlKey, 0, KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>
        /// The process name without extension, such as "OUTLOOK", or an empty text when the
        /// process cannot be found.
        /// </summary>
        public static string GetProcessNameByWindowHandle(IntPtr hWnd)
        {
            GetWindowThreadProcessId(hWnd, out uint processId);
            try
            {
                return Process.GetProcessById((int)processId).ProcessName;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
    }
}
