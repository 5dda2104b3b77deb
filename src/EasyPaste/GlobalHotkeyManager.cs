using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EasyPaste
{
    /// <summary>
    /// Registers Ctrl+key hotkeys for a window and raises HotkeyPressed when its WM_HOTKEY arrives.
    /// The key code is the hotkey id.
    /// </summary>
    public class GlobalHotkeyManager
    {
        public const int WM_HOTKEY = 0x0312;
        private const uint MOD_CONTROL = 0x0002;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        private readonly IntPtr windowHandle;
        private readonly HashSet<Keys> registeredKeys = new HashSet<Keys>();

        public event EventHandler<Keys> HotkeyPressed;

        public GlobalHotkeyManager(IntPtr windowHandle)
        {
            this.windowHandle = windowHandle;
        }

        public bool IsHotkeyRegistered(Keys key)
        {
            return registeredKeys.Contains(key);
        }

        /// <summary>
        /// Throws InvalidOperationException when the system refuses the key, for example when
        /// another program holds it.
        /// </summary>
        public void RegisterHotkey(Keys key)
        {
            if (!RegisterHotKey(windowHandle, (int)key, MOD_CONTROL, (uint)key))
            {
                throw new InvalidOperationException(new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
            }
            registeredKeys.Add(key);
        }

        public void UnregisterAll()
        {
            foreach (var key in registeredKeys)
            {
                UnregisterHotKey(windowHandle, (int)key);
            }
            registeredKeys.Clear();
        }

        /// <summary>
        /// Called from the window's WndProc; returns true when the message was a registered hotkey.
        /// </summary>
        public bool ProcessMessage(Message m)
        {
            if (m.Msg == WM_HOTKEY && registeredKeys.Contains((Keys)m.WParam.ToInt32()))
            {
                HotkeyPressed?.Invoke(this, (Keys)m.WParam.ToInt32());
                return true;
            }
            return false;
        }
    }
}
