/*
 * Shows RTF text in a modal 600×400 window built on the fly, with the clipboard image as its icon,
 * and disposes the window once the dialog closes.
 */
using System.Windows.Forms;
using EasyPaste.Properties;

namespace EasyPaste
{
    public static class HelpHandler
    {
        public static void ShowHelp(string rtfContent, string formTitle)
        {
            var helpForm = new Form();
            var textBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Rtf = rtfContent
            };
            helpForm.Controls.Add(textBox);
            helpForm.Text = formTitle;
            helpForm.Size = new System.Drawing.Size(600, 400);
            helpForm.Icon = IconFromImage(Resources.Clipboard);
            helpForm.StartPosition = FormStartPosition.CenterParent;
            helpForm.ShowDialog();
            helpForm.Dispose();
        }

        private static System.Drawing.Icon IconFromImage(System.Drawing.Image img)
        {
            // Converts the image to an icon by copying it into a Bitmap and wrapping that bitmap's
            // icon handle.
            return System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(img).GetHicon());
        }
    }
}
