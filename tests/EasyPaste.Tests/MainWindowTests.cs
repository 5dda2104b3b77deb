/*
 * Each test builds the main form with Ui.NewMainForm and drives it through context-menu items,
 * private handlers and callbacks for the dialogs it opens. It then checks the tree and Data.json,
 * which SavedData reads back afresh on each call. Remote data comes from writing RemoteData.json
 * and calling Ui.InitializeNetwork, after which the RemoteData branch is root node 0. The licence
 * tests run Program.Main by reflection and control its outcome through the files listed in
 * LicenseManager's trialFilePaths.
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
    /// The jobs of the main window: start, trial and licence, the tree, the editor, attachments,
    /// recycle bin, help and tray.
    /// </summary>
    public class MainWindowTests
    {
        private static TreeView Tree(Form1 form) => form.TreeViewControl;

        private static void ClickMenu(Form1 form, string key)
        {
            // The item is found by its text in the current language, so the same key works in
            // Russian or English. First throws if no item matches.
            Ui.Get<ContextMenuStrip>(form, "contextMenuStrip1").Items.Cast<ToolStripItem>()
                .First(item => item.Text == LanguageManager.GetString(key)).PerformClick();
        }

        private static Data SavedData() => JsonConvert.DeserializeObject<Data>(File.ReadAllText(Path.Combine(Ui.AppDir, "Data.json")));

        /// <summary>
        /// Makes a RemoteData branch from a RemoteData.json, as the corporate edition does at start.
        /// </summary>
        private static void LoadRemoteData(Form1 form, Data remote)
        {
            File.WriteAllText(Path.Combine(Ui.AppDir, "RemoteData.json"), JsonConvert.SerializeObject(remote));
            Ui.InitializeNetwork(form);
        }

        private static void StartProgram()
        {
            // The cast keeps the empty string array together as Main's single argument.
            Ui.Call(typeof(Form1).Assembly.GetType("EasyPaste.Program"), "Main", (object)new string[0]);
        }

        [Fact]
        public void FirstRunShowsThirtyTrialDaysThenTheMainWindow()
        {
            Ui.Run(() =>
            {
                // With no trial files, the start counts as the first run, which gives the 30-day
                // message.
                foreach (var path in Ui.Get<string[]>(typeof(LicenseManager), "trialFilePaths")) File.Delete(path);
                bool mainWindowOpened = false;
                var messages = Ui.Answering(StartProgram, onDialog: form =>
                {
                    // Closing each dialog as it appears, the main window included, lets Main
                    // return so the test can go on.
                    mainWindowOpened |= form is Form1;
                    form.Close();
                });
                Assert.Equal(new[] { "Осталось 30 дней пробного периода." }, messages);
                Assert.True(mainWindowOpened);
            });
        }

        [Fact]
        public void EndedTrialAsksForAKeyAndEndsWithoutOne()
        {
            Ui.Run(() =>
            {
                // The start date is written 31 days back, encrypted with LicenseManager's own
                // method and key, so the 30-day trial counts as over.
                string started = (string)Ui.Call(typeof(LicenseManager), "Encrypt", DateTime.Now.AddDays(-31).ToString(), Ui.Get<string>(typeof(LicenseManager), "encryptionKey"));
                foreach (var path in Ui.Get<string[]>(typeof(LicenseManager), "trialFilePaths")) File.WriteAllText(path, started);
                bool mainWindowOpened = false;
                var messages = Ui.Answering(StartProgram, onDialog: form =>
                {
                    mainWindowOpened |= form is Form1;
                    // The activation dialog's only button is pressed with no key entered, which
                    // gives the invalid-key error and then the trial-ended message.
                    form.Controls[0].Controls.OfType<Button>().Single().PerformClick();
                    form.Close();
                });
                Assert.Equal(new[] { "Ошибка активации: Неверный лицензионный ключ.", "Пробный период истек. Пожалуйста, активируйте продукт." }, messages);
                Assert.False(mainWindowOpened);
                // The ended-trial files are removed so later tests do not start with an expired
                // trial.
                foreach (var path in Ui.Get<string[]>(typeof(LicenseManager), "trialFilePaths")) File.Delete(path);
            });
        }

        [Fact]
        public void ActivationRefusesAnInvalidKey()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                var activate = Ui.Get<Button>(form, "buttonActivate");
                Assert.True(activate.Visible);
                var messages = Ui.Answering(activate.PerformClick, onDialog: dialog =>
                {
                    // A Base64 key that the licence check rejects is entered.
                    dialog.Controls[0].Controls.OfType<RichTextBox>().Single().Text = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("CORP-data.c2lnbmF0dXJl"));
                    dialog.Controls[0].Controls.OfType<Button>().Single().PerformClick();
                    dialog.Close();
                });
                Assert.Equal(new[] { "Ошибка активации: Неверный лицензионный ключ." }, messages);
                // After the refusal, no licence file is written, the activate button stays, and
                // the network and archive buttons stay hidden.
                Assert.False(File.Exists(Path.Combine(Ui.AppDir, "license.dat")));
                Assert.True(activate.Visible);
                Assert.False(Ui.Get<Button>(form, "NetworkDataBase").Visible);
                Assert.False(Ui.Get<Button>(form, "buttonArchive").Visible);
            });
        }

        [Fact]
        public void TreeComesBackAfterCloseAndRestart()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                // Builds a root folder that holds a subfolder and a template, plus a root
                // template, each placed by what is selected when the menu item is clicked.
                ClickMenu(form, "NewFolder");
                var folder = Tree(form).Nodes[0];
                Tree(form).SelectedNode = folder;
                ClickMenu(form, "NewFolder");
                ClickMenu(form, "NewTemplate");
                Tree(form).SelectedNode = null;
                ClickMenu(form, "NewTemplate");
                folder.Expand();
                // The outer folder is left expanded and the inner one collapsed. After the
                // restart, only the outer folder's expansion is checked.
                folder.Nodes[0].Collapse();
                Ui.Get<Button>(form, "buttonClose").PerformClick();
                Assert.True(form.IsDisposed);

                form = Ui.NewMainForm();
                var nodes = Tree(form).Nodes;
                // After the restart, the folder comes before the template at both levels.
                Assert.Equal(new[] { "New Folder", "New Template" }, nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "New Folder", "New Template" }, nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.IsType<Folder>(nodes[0].Nodes[0].Tag);
                Assert.IsType<Template>(nodes[0].Nodes[1].Tag);
                Assert.True(nodes[0].IsExpanded);
            });
        }

        [Fact]
        public void NewItemsGoToTheRootOrTheSelectedFolderButNotIntoRemoteData()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                ClickMenu(form, "NewFolder");
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                ClickMenu(form, "NewTemplate");
                // The template was created inside the selected folder, so it is saved there and
                // the root template list stays empty.
                Assert.Single(SavedData().Folders[0].Templates);
                Assert.Empty(SavedData().Templates);

                LoadRemoteData(form, new Data { Folders = new List<Folder> { new Folder { Name = "Sales", Templates = { new Template { Name = "Offer" } } } }, Templates = new List<Template>() });
                var remote = Tree(form).Nodes.Cast<TreeNode>().First(n => n.Text == "RemoteData");
                // Adding is refused both on the RemoteData root and on a template inside a remote
                // folder.
                foreach (var node in new[] { remote, remote.Nodes[0].Nodes[0] })
                {
                    Tree(form).SelectedNode = node;
                    var messages = Ui.Answering(() => ClickMenu(form, "NewFolder"));
                    Assert.Equal(new[] { "Нельзя добавлять элементы в RemoteData." }, messages);
                }
                // Neither refusal changed the saved local data or the remote branch.
                Assert.Single(SavedData().Folders);
                Assert.Single(remote.Nodes);
            });
        }

        [Fact]
        public void RenameByDoubleClickIsSavedButNotInRemoteData()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                ClickMenu(form, "NewTemplate");
                var node = Tree(form).Nodes[0];
                // A double-click starts label editing, and the tree's private edit_text_box holds
                // the new text.
                Ui.Call(Tree(form), "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0));
                Ui.Get<TextBox>(Tree(form), "edit_text_box").Text = "Greeting";
                // EndEdit(false) commits the edit rather than cancelling it, and the new name is
                // saved.
                node.EndEdit(false);
                Assert.Equal("Greeting", node.Text);
                Assert.Equal("Greeting", SavedData().Templates[0].Name);

                LoadRemoteData(form, new Data { Folders = new List<Folder>(), Templates = new List<Template> { new Template { Name = "Remote" } } });
                var remote = Tree(form).Nodes[0].Nodes[0];
                Ui.Call(Tree(form), "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(remote, MouseButtons.Left, 2, 0, 0));
                // A double-click on a remote template does not start editing.
                Assert.False(remote.IsEditing);
            });
        }

        [Fact]
        public void DeleteAsksForAFolderAndMovesItToTheRecycleBin()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                ClickMenu(form, "NewFolder");
                ClickMenu(form, "NewTemplate");
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                ClickMenu(form, "NewTemplate");
                // With the folder selected, the Delete key asks for confirmation, and answering No
                // keeps both root nodes.
                var messages = Ui.Answering(() => Ui.Call(Tree(form), "OnKeyDown", new KeyEventArgs(Keys.Delete)), DialogResult.No);
                Assert.Equal(new[] { "Удалить папку \"New Folder\" со всем содержимым?" }, messages);
                Assert.Equal(2, Tree(form).Nodes.Count);

                Tree(form).SelectedNode = Tree(form).Nodes[1];
                // The selection is moved away and back so the folder is selected afresh before
                // Delete is clicked from the menu.
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                Ui.Answering(() => ClickMenu(form, "Delete"), DialogResult.Yes);
                Assert.Equal(new[] { "New Template" }, Tree(form).Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Empty(SavedData().Folders);
                // After the deletion, the recycle bin button is enabled.
                Assert.True(Ui.Get<Button>(form, "buttonTrash").Enabled);

                Tree(form).SelectedNode = null;
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                // A press near the bottom edge, below the one remaining node, is followed by
                // Delete, and the node is still there afterwards.
                Ui.Call(Tree(form), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 5, Tree(form).Height - 5, 0));
                Ui.Call(Tree(form), "OnKeyDown", new KeyEventArgs(Keys.Delete));
                Assert.Single(Tree(form).Nodes);

                LoadRemoteData(form, new Data { Folders = new List<Folder>(), Templates = new List<Template> { new Template { Name = "Remote" } } });
                // RemoteData is root node 0, so this selects the remote template.
                Tree(form).SelectedNode = Tree(form).Nodes[0].Nodes[0];
                messages = Ui.Answering(() => ClickMenu(form, "Delete"));
                Assert.Equal(new[] { "Нельзя удалять элементы из RemoteData." }, messages);
                Assert.Single(Tree(form).Nodes[0].Nodes);
            });
        }

        [Fact]
        public void CopiesAppearAtTheRootWithTheirAttachments()
        {
            Ui.Run(() =>
            {
                Directory.CreateDirectory(Path.Combine(Ui.AppDir, "Attaches"));
                Directory.CreateDirectory(Path.Combine(Ui.AppDir, "RemoteAttaches"));
                // Attaches holds local.txt, while RemoteAttaches holds price.txt and another
                // local.txt with different content.
                File.WriteAllText(Path.Combine(Ui.AppDir, "Attaches", "local.txt"), "local");
                File.WriteAllText(Path.Combine(Ui.AppDir, "RemoteAttaches", "price.txt"), "price");
                File.WriteAllText(Path.Combine(Ui.AppDir, "RemoteAttaches", "local.txt"), "remote");
                var form = Ui.NewMainForm();
                ClickMenu(form, "NewTemplate");
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                ((Template)Tree(form).Nodes[0].Tag).AttachedFiles.Add("local.txt");
                ClickMenu(form, "CreateCopy");
                // The copy is added at the root with " - копия" added to the name and keeps the
                // same attachment list.
                Assert.Equal(new[] { "New Template", "New Template - копия" }, Tree(form).Nodes.Cast<TreeNode>().Select(n => n.Text));
                Assert.Equal(new[] { "local.txt" }, SavedData().Templates[1].AttachedFiles);
                // The local attachment still has its local content after the copy, not the remote
                // file's content.
                Assert.Equal("local", File.ReadAllText(Path.Combine(Ui.AppDir, "Attaches", "local.txt")));

                LoadRemoteData(form, new Data { Folders = new List<Folder>(), Templates = new List<Template> { new Template { Name = "Offer", Content = "text", AttachedFiles = { "price.txt" } } } });
                Tree(form).SelectedNode = Tree(form).Nodes[0].Nodes[0];
                // The remote template's local copy goes to root node 3, after RemoteData and the
                // two local templates, and is saved as local template 2.
                Ui.Call(Ui.Get<ContextMenuHandler>(form, "contextMenuHandler"), "CreateLocalCopyMenuItem_Click", null, EventArgs.Empty);
                Assert.Equal("Offer", Tree(form).Nodes[3].Text);
                Assert.Equal(new[] { "price.txt" }, SavedData().Templates[2].AttachedFiles);
                // The remote attachment is copied into the local Attaches folder.
                Assert.Equal("price", File.ReadAllText(Path.Combine(Ui.AppDir, "Attaches", "price.txt")));
            });
        }

        [Fact]
        public void EditorSavesTextAndFormattingOfLocalTemplatesOnly()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                var editor = Ui.Get<RichTextBox>(form, "richTextBox1");
                var bold = Ui.Get<Button>(form, "buttonBold");
                ClickMenu(form, "NewFolder");
                ClickMenu(form, "NewTemplate");
                // With no template selected, the editor is read-only. Nodes[1] is the template,
                // since the folder is Nodes[0].
                Assert.True(editor.ReadOnly);
                Tree(form).SelectedNode = Tree(form).Nodes[1];
                Assert.False(editor.ReadOnly);
                editor.Text = "Hello";
                editor.SelectAll();
                // Making the whole text bold saves both the plain text and the RTF, which now
                // holds the \b control word. A border size of 1 marks the bold button as active.
                bold.PerformClick();
                Assert.Equal("Hello", SavedData().Templates[0].Content);
                Assert.Contains("\\b", SavedData().Templates[0].RtfContent);
                Assert.Equal(1, bold.FlatAppearance.BorderSize);

                // Selecting a folder makes the editor read-only and disables the bold button.
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                Assert.True(editor.ReadOnly);
                Assert.False(bold.Enabled);
                LoadRemoteData(form, new Data { Folders = new List<Folder>(), Templates = new List<Template> { new Template { Name = "Remote", Content = "remote text" } } });
                Tree(form).SelectedNode = Tree(form).Nodes[0].Nodes[0];
                Assert.Equal("remote text", editor.Text);
                // A remote template's text is shown in the editor but cannot be edited.
                Assert.True(editor.ReadOnly);
            });
        }

        [Fact]
        public void AttachmentIsCopiedIntoAttachesAndListed()
        {
            Ui.Run(() =>
            {
                string source = Path.Combine(Path.GetTempPath(), "contract.txt");
                File.WriteAllText(source, "contract");
                var form = Ui.NewMainForm();
                ClickMenu(form, "NewTemplate");
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                // Ui.ChooseFile answers the file dialog with the temporary file.
                Ui.Answering(Ui.Get<Button>(form, "buttonAddAttachment").PerformClick, onDialog: dialog => Ui.ChooseFile(dialog, source));
                Assert.Equal("contract", File.ReadAllText(Path.Combine(Ui.AppDir, "Attaches", "contract.txt")));
                // The attachment is listed and saved by file name only, without its folder.
                Assert.Equal(new object[] { "contract.txt" }, Ui.Get<ListBox>(form, "listBoxAttachments").Items.Cast<object>());
                Assert.Equal(new[] { "contract.txt" }, SavedData().Templates[0].AttachedFiles);
            });
        }

        [Fact]
        public void RecycleBinRestoresAWholeFolder()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                var trash = Ui.Get<Button>(form, "buttonTrash");
                // The button is disabled while the bin is empty.
                Assert.False(trash.Enabled);
                ClickMenu(form, "NewFolder");
                Tree(form).SelectedNode = Tree(form).Nodes[0];
                ClickMenu(form, "NewTemplate");
                Ui.Answering(() => ClickMenu(form, "Delete"), DialogResult.Yes);
                Assert.Empty(Tree(form).Nodes);

                Ui.Answering(trash.PerformClick, onDialog: bin =>
                {
                    // The bin dialog's only button restores the folder together with its template,
                    // which is saved again, and the button is disabled once more.
                    bin.Controls[0].Controls.OfType<Button>().Single().PerformClick();
                });
                Assert.Equal("New Folder", Tree(form).Nodes[0].Text);
                Assert.Equal("New Template", Tree(form).Nodes[0].Nodes[0].Text);
                Assert.Single(SavedData().Folders[0].Templates);
                Assert.False(trash.Enabled);
            });
        }

        [Fact]
        public void HelpOpensTheHelpText()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                string text = null, buttonText = null;
                Ui.Answering(Ui.Get<Button>(form, "buttonHelp").PerformClick, onDialog: help =>
                {
                    // The help dialog's text and its single button's caption are read before the
                    // button closes it.
                    text = help.Controls.OfType<RichTextBox>().Single().Text;
                    buttonText = help.Controls.OfType<Button>().Single().Text;
                    help.Controls.OfType<Button>().Single().PerformClick();
                });
                // Mono's RichTextBox reads RTF as ASCII, so the help's Cyrillic letters show as '?'.
                Assert.Contains("EasyPaste - ", text);
                Assert.Equal("Хорошо", buttonText);
            });
        }

        [Fact]
        public void MinimizeHidesToTheTrayAndCloseSaves()
        {
            Ui.Run(() =>
            {
                var form = Ui.NewMainForm();
                Ui.Get<Button>(form, "buttonMinimize").PerformClick();
                Assert.False(form.Visible);
                // A left click on the tray icon shows the form again in the normal state.
                Ui.Call(Ui.Get<NotifyIcon>(form, "notifyIcon1"), "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                Assert.True(form.Visible);
                Assert.Equal(FormWindowState.Normal, form.WindowState);

                ClickMenu(form, "NewTemplate");
                // Data.json is deleted first, so the file read afterwards can only have been
                // written by the close.
                File.Delete(Path.Combine(Ui.AppDir, "Data.json"));
                Ui.Get<Button>(form, "buttonClose").PerformClick();
                Assert.Equal("New Template", SavedData().Templates.Single().Name);
                Assert.True(form.IsDisposed);
            });
        }

        [Fact]
        public void ShowHelpShowsTheRtfReadOnly()
        {
            Ui.Run(() =>
            {
                Form shown = null;
                RichTextBox box = null;
                // Minimal RTF is passed in, and the help window is expected to use the given
                // title, a 600 by 400 size and a read-only box. Its plain text is "Hotkeys" once
                // the trailing paragraph break is trimmed.
                Ui.Answering(() => HelpHandler.ShowHelp(@"{\rtf1\ansi Hotkeys\par}", "Title"), onDialog: help =>
                {
                    shown = help;
                    box = help.Controls.OfType<RichTextBox>().Single();
                    help.Close();
                });
                Assert.Equal("Title", shown.Text);
                Assert.Equal(new System.Drawing.Size(600, 400), shown.Size);
                Assert.True(box.ReadOnly);
                Assert.Equal("Hotkeys", box.Text.Trim());
            });
        }
    }
}
