/*
 * Opens the quick-access Form2 next to the mouse cursor. One instance is reused until it is
 * disposed, and its tree is refreshed from the main TreeView on every call. The window is
 * positioned so that its bottom-right corner sits at the cursor, then clamped into the working
 * area of the screen under the cursor.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EasyPaste
{
    public class FormManager
    {
        private Form2 form2;
        private TreeView treeView;
        private Form1 mainForm;

        public FormManager(TreeView treeView, Form1 mainForm)
        {
            this.treeView = treeView;
            this.mainForm = mainForm;
        }

        public void OpenForm2()
        {
            if (form2 == null || form2.IsDisposed)
            {
                // A closed form is disposed, so a new instance is created instead of reusing the
                // old one.
                form2 = new Form2(mainForm);
            }
            form2.CopyTreeView(treeView);

            Point mousePosition = Cursor.Position;
            Size formSize = form2.Size;

            // Example: with the cursor at (300, 200) and a 400×300 form, this gives (−100, −100),
            // which is then clamped to the working area's left and top edges.
            int formX = mousePosition.X - formSize.Width;
            int formY = mousePosition.Y - formSize.Height;

            Rectangle screenBounds = Screen.FromPoint(mousePosition).WorkingArea;

            if (formX < screenBounds.Left)
            {
                formX = screenBounds.Left;
            }

            if (formY < screenBounds.Top)
            {
                formY = screenBounds.Top;
            }

            // The right and bottom clamps run last, so a form larger than the working area ends up
            // aligned to the right and bottom edges.
            if (formX + formSize.Width > screenBounds.Right)
            {
                formX = screenBounds.Right - formSize.Width;
            }

            if (formY + formSize.Height > screenBounds.Bottom)
            {
                formY = screenBounds.Bottom - formSize.Height;
            }

            form2.StartPosition = FormStartPosition.Manual;
            form2.Location = new Point(formX, formY);
            form2.BringToFrontAndActivate();
        }
    }
}
