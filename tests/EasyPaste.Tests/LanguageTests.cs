/*
 * Changes the language through the combo box handler, index 1 for English and 0 for Russian, and
 * reads back the texts on the Settings button and the context menu. A second Form1 is then built
 * with the language forced back to "ru" to show that the saved choice is applied at start. The
 * Ctrl+1 quick-access window is checked too, and the switch back to Russian is checked in place.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace EasyPaste.Tests
{
    public class LanguageTests
    {
        private static void ChooseLanguage(Form1 form, int index)
        {
            var list = Ui.Get<ComboBox>(form, "comboBoxLanguage");
            list.SelectedIndex = index;
            // Setting SelectedIndex alone does not raise SelectionChangeCommitted, so the handler
            // is called directly.
            Ui.Call(list, "OnSelectionChangeCommitted", EventArgs.Empty);
        }

        private static string[] MenuTexts(Form1 form) => Ui.Get<ContextMenuStrip>(form, "contextMenuStrip1").Items.Cast<ToolStripItem>().Select(item => item.Text).ToArray();

        [Fact]
        public void EnglishIsShownAtOnceAndAfterARestart()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                ChooseLanguage(form, 1);
                Assert.Equal("Settings", Ui.Get<Button>(form, "buttonSettings").Text);
                Assert.Equal(new[] { "New folder", "New template", "Delete", "Create copy" }, MenuTexts(form));
                Ui.Get<Button>(form, "buttonClose").PerformClick();

                // Russian is set just before the new form, so English can only come from the
                // choice saved by the first form.
                LanguageManager.SetLanguage("ru");
                form = Ui.NewMainForm();
                Assert.Equal("Settings", Ui.Get<Button>(form, "buttonSettings").Text);
                Assert.Equal(1, Ui.Get<ComboBox>(form, "comboBoxLanguage").SelectedIndex);
                Ui.SendHotkey(form, Keys.D1);
                // The label text starts with four spaces, which are part of the expected value.
                Assert.Equal("    Quick Access", Ui.Get<Label>(Application.OpenForms.OfType<Form2>().Single(), "label1").Text);

                ChooseLanguage(form, 0);
                Assert.Equal("Настройки", Ui.Get<Button>(form, "buttonSettings").Text);
                Assert.Equal("Создать копию", MenuTexts(form)[3]);
            });
        }
    }
}
