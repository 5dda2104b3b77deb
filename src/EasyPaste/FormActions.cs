/*
 * Small window helpers: one closes a form after running an optional save callback, and the other
 * minimizes a form.
 */
using System;
using System.Windows.Forms;

namespace EasyPaste
{
    public static class FormActions
    {
        public static void CloseForm(Form form, Action saveDataAction)
        {
            saveDataAction?.Invoke();
            form.Close();
        }

        public static void MinimizeForm(Form form)
        {
            form.WindowState = FormWindowState.Minimized;
        }
    }
}
