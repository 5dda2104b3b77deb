using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EasyPaste
{
    public static class TextBoxHelper
    {
        private const int EM_SETCUEBANNER = 0x1501;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

        /// <summary>
        /// Shows the grey cue banner while the box is empty, also while it has focus.
        /// </summary>
        public static void SetPlaceholderText(TextBox textBox, string placeholderText)
        {
            SendMessage(textBox.Handle, EM_SETCUEBANNER, (IntPtr)1, placeholderText);
        }
    }
}
