/*
 * Lets a control drag its form: on a left-button press it releases mouse capture and sends a
 * non-client button-down on the caption, so Windows runs its usual title-bar move.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

public class FormMover
{
    private const int WM_NCLBUTTONDOWN = 0xA1;
    private const int HT_CAPTION = 0x2;

    [DllImportAttribute("user32.dll")]
    public static extern bool ReleaseCapture();
    [DllImportAttribute("user32.dll")]
    public static extern int SendMessage(System.IntPtr hWnd, int Msg, int wParam, int lParam);

    public static void MoveForm(Form form, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
        {
            ReleaseCapture();
            SendMessage(form.Handle, WM_NCLBUTTONDOWN, HT_CAPTION, 0);
        }
    }

    /// <summary>
    /// Each call adds another handler; other buttons are ignored.
    /// </summary>
    public static void Attach(Form form, Control control)
    {
        control.MouseDown += (sender, e) => MoveForm(form, e);
    }
}
