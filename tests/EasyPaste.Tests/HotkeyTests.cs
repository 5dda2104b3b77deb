/*
 * Drives the main form Form1 and the quick-access Form2 through private members reached by the Ui
 * helpers. Templates are created by the context-menu handler at the root, and hotkeys are chosen
 * in the editor's combo box. The combo box index maps to Ctrl plus that digit: index 2 gives
 * Keys.D2, 9 gives D9, and 0 leaves the template without a hotkey. Ctrl+1 is not given to any
 * template and opens the quick-access window. Several tests build a second Form1 to check that
 * hotkeys survive a restart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Xunit;

namespace EasyPaste.Tests
{
    /// <summary>
    /// Assigning hotkeys, pasting by a global hotkey and the quick-access window.
    /// </summary>
    public class HotkeyTests
    {
        private static TreeNode AddTemplate(Form1 form, string name, string content)
        {
            // Clearing the selection makes the new template go to the root, so the last root node
            // is the one just created.
            form.TreeViewControl.SelectedNode = null;
            Ui.Call(form, "newTemplateMenuItem_Click", null, EventArgs.Empty);
            var node = form.TreeViewControl.Nodes.Cast<TreeNode>().Last();
            // The node text and the template name are both set here, and the content is set on the
            // Tag object rather than typed into the editor.
            node.Text = ((Template)node.Tag).Name = name;
            ((Template)node.Tag).Content = content;
            return node;
        }

        /// <summary>
        /// Selects the node and picks a hotkey in the editor's list, as the user does.
        /// </summary>
        private static void ChooseHotkey(Form1 form, TreeNode node, int index)
        {
            form.TreeViewControl.SelectedNode = node;
            var list = Ui.Get<ComboBox>(form, "comboBoxHotkey");
            list.SelectedIndex = index;
            // Setting SelectedIndex from code does not raise SelectionChangeCommitted, so the
            // handler is called directly to act as a user's pick.
            Ui.Call(list, "OnSelectionChangeCommitted", EventArgs.Empty);
        }

        /// <summary>
        /// Reads the form's private map from each assigned key to its template, which the tests use
        /// to check who holds a key.
        /// </summary>
        private static Dictionary<Keys, Template> Hotkeys(Form1 form) => Ui.Get<Dictionary<Keys, Template>>(form, "hotkeys");

        [Fact]
        public void HotkeyIsSavedAndComesBackAfterARestartAlsoForRemoteData()
        {
            Ui.Run(() =>
            {
                // The remote file is written before the form is created, but the remote branch
                // only shows up after Ui.InitializeNetwork.
                File.WriteAllText(Path.Combine(Ui.AppDir, "RemoteData.json"), JsonConvert.SerializeObject(new Data { Folders = new List<Folder>(), Templates = new List<Template> { new Template { Name = "Remote" } } }));
                var form = Ui.NewMainForm();
                var local = AddTemplate(form, "Greeting", "Hello");
                // Index 2 gives the local template Ctrl+2.
                ChooseHotkey(form, local, 2);
                Ui.InitializeNetwork(form);
                // After the network load, the RemoteData branch is node 0, so Nodes[0].Nodes[0] is
                // the remote template "Remote"; index 9 gives it Ctrl+9.
                ChooseHotkey(form, form.TreeViewControl.Nodes[0].Nodes[0], 9);
                Assert.Equal(9, Ui.Get<ComboBox>(form, "comboBoxHotkey").SelectedIndex);
                Assert.True(Ui.Get<GlobalHotkeyManager>(form, "globalHotkeyManager").IsHotkeyRegistered(Keys.D9));
                // Closing through the button lets the form save before the second Form1 is built.
                Ui.Get<Button>(form, "buttonClose").PerformClick();

                form = Ui.NewMainForm();
                // Ctrl+2 is back before the network load, while the remote template's Ctrl+9 is
                // only checked after InitializeNetwork has rebuilt the remote branch.
                Assert.Equal("Greeting", Hotkeys(form)[Keys.D2].Name);
                Assert.True(Ui.Get<GlobalHotkeyManager>(form, "globalHotkeyManager").IsHotkeyRegistered(Keys.D2));
                Ui.InitializeNetwork(form);
                Assert.Equal("Remote", Hotkeys(form)[Keys.D9].Name);
                Assert.Equal(Keys.D9, ((Template)form.TreeViewControl.Nodes[0].Nodes[0].Tag).Hotkey);
            });
        }

        [Fact]
        public void HotkeyHeldByAnotherTemplateIsRefused()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                var first = AddTemplate(form, "First", "1");
                var second = AddTemplate(form, "Second", "2");
                ChooseHotkey(form, first, 3);
                // Choosing index 3 again for the second template must be refused with a single
                // message naming "First". The second template keeps Keys.None, the combo box falls
                // back to index 0, and D3 still maps to the first template.
                var messages = Ui.Answering(() => ChooseHotkey(form, second, 3));
                Assert.Equal(new[] { "Эта горячая клавиша уже назначена шаблону \"First\"." }, messages);
                Assert.Equal(Keys.None, ((Template)second.Tag).Hotkey);
                Assert.Equal(0, Ui.Get<ComboBox>(form, "comboBoxHotkey").SelectedIndex);
                Assert.Same(first.Tag, Hotkeys(form)[Keys.D3]);
            });
        }

        [Fact]
        public void GlobalHotkeyPastesTheTemplateAndAnEmptyOneDoesNotBlock()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                // The "Empty" template has null content and holds Ctrl+4, while "Greeting" holds
                // Ctrl+5.
                ChooseHotkey(form, AddTemplate(form, "Empty", null), 4);
                ChooseHotkey(form, AddTemplate(form, "Greeting", "Hello"), 5);
                var inserter = Ui.Get<ContentInserter>(form, "contentInserter");

                Ui.SendHotkey(form, Keys.D4);
                // Waiting for the inserter's busy flag to clear shows that the empty template does
                // not leave it set; otherwise the next hotkey could not be checked.
                Ui.WaitFor(() => !Ui.Get<bool>(inserter, "isInsertingContent"));
                Ui.SendHotkey(form, Keys.D5);
                // The clipboard is read right after Ctrl+5, before waiting for the paste to
                // finish.
                Assert.Equal("Hello", Clipboard.GetText());
                Ui.WaitFor(() => !Ui.Get<bool>(inserter, "isInsertingContent"));
            });
        }

        [Fact]
        public void QuickAccessShowsTheTreeSearchesAndPastesOnDoubleClick()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                ChooseHotkey(form, AddTemplate(form, "Greeting", "Hello there"), 2);
                AddTemplate(form, "Other", "Bye");

                // Ctrl+1 opens exactly one quick-access window.
                Ui.SendHotkey(form, Keys.D1);
                var quick = Application.OpenForms.OfType<Form2>().Single();
                var tree = Ui.Get<TreeView>(quick, "treeView2");
                // A template with a hotkey is listed with its "[Ctrl+2]" prefix, and one without a
                // hotkey by name only.
                Assert.Equal(new[] { "[Ctrl+2] Greeting", "Other" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal("    Быстрый доступ", Ui.Get<Label>(quick, "label1").Text);

                // "there" is found in the content "Hello there", not in the name, yet that node is
                // still marked yellow.
                Ui.Get<TextBox>(quick, "textBoxSearch2").Text = "there";
                Assert.Equal(System.Drawing.Color.Yellow, tree.Nodes[0].BackColor);
                Assert.Equal(System.Drawing.Color.White, tree.Nodes[1].BackColor);

                Ui.Call(tree, "OnNodeMouseHover", new TreeNodeMouseHoverEventArgs(tree.Nodes[0]));
                // The tooltip shows the content, a blank line, then the hotkey and the attachment
                // list, which here reads None.
                Assert.Equal("Hello there\n\nHotKey: Ctrl+2\nAttaches: None", Ui.Get<ToolTip>(quick, "toolTip1").GetToolTip(tree));

                tree.SelectedNode = tree.Nodes[1];
                // A double-click pastes the selected template ("Bye") and closes the window.
                Ui.Call(tree, "OnDoubleClick", EventArgs.Empty);
                Assert.Equal("Bye", Clipboard.GetText());
                Assert.True(quick.IsDisposed);

                Ui.SendHotkey(form, Keys.D1);
                quick = Application.OpenForms.OfType<Form2>().Single();
                // button1 closes the window without pasting.
                Ui.Get<Button>(quick, "button1").PerformClick();
                Assert.Empty(Application.OpenForms.OfType<Form2>());

                form.TreeViewControl.SelectedNode = null;
                // A new root folder is added, so the quick-access tree has it as node 2 after the
                // two templates.
                Ui.Call(form, "newFolderMenuItem_Click", null, EventArgs.Empty);
                Ui.SendHotkey(form, Keys.D1);
                quick = Application.OpenForms.OfType<Form2>().Single();
                tree = Ui.Get<TreeView>(quick, "treeView2");
                var folder = tree.Nodes[2];
                var from = tree.PointToScreen(new System.Drawing.Point(tree.Nodes[1].Bounds.X + 5, tree.Nodes[1].Bounds.Y + 5));
                var into = tree.PointToScreen(new System.Drawing.Point(folder.Bounds.X + 5, folder.Bounds.Y + 5));
                // xdotool moves the real pointer in small timed steps so that the drag threshold
                // is crossed and the drag passes over the folder before the button is let go on
                // it.
                System.Diagnostics.Process.Start("xdotool", $"mousemove {from.X} {from.Y} sleep 0.3 mousedown 1 sleep 0.2 mousemove {from.X + 10} {from.Y + 3} sleep 0.3 mousemove {into.X} {into.Y} sleep 0.3 mousemove {into.X + 1} {into.Y} sleep 0.3 mouseup 1");
                Ui.WaitFor(() => quick.IsDisposed);
                // The dropped template "Other" ends up as the folder's last child.
                Assert.Equal("Other", folder.Nodes.Cast<TreeNode>().Last().Text);
            });
        }
    }
}
