/*
 * Runs the main window: it loads the settings and the template data, builds the managers that own
 * the tree, the network branch, hotkeys, the editor, the recycle bin, the archive and updates, and
 * routes the window's events to them. The constructor's order matters: the language is set before
 * any control gets its text, the local data and the RemoteData branch are loaded before the
 * context menu handler and the hotkey table are built, and the window handle exists before global
 * hotkeys are registered. A global hotkey arrives through WndProc, records the foreground window
 * and goes to HotkeyHandler, which holds one callback that opens a form and one that inserts a
 * template through ContentInserter. Editor changes are written back to the selected template and
 * saved at once, except while a template is being loaded or the editor is read-only.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EasyPaste
{
    /// <summary>
    /// Main window: the template tree, the editor of the selected template and the buttons that
    /// start every other part. It creates the managers and joins them.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The window that was in front when the last global hotkey arrived; pastes go there.
        /// </summary>
        public IntPtr lastActiveWindow;
        /// <summary>
        /// Loaded once in the constructor and shared with NetworkManager and UpdateManager; it is
        /// saved again by the settings dialog, by the language switch and by RemoteData hotkey
        /// changes.
        /// </summary>
        private readonly ConnectionSettings connectionSettings;
        private readonly DataManager dataManager;
        /// <summary>
        /// Maps each key to its template and is shared by reference with NetworkManager,
        /// ContextMenuHandler, HotkeyManager and HotkeyHandler. When two local templates carry the
        /// same key, AddLocalHotkeys keeps the first one it meets.
        /// </summary>
        private readonly Dictionary<Keys, Template> hotkeys = new Dictionary<Keys, Template>();
        private readonly NetworkManager networkManager;
        private readonly ContextMenuHandler contextMenuHandler;
        private readonly GlobalHotkeyManager globalHotkeyManager;
        private readonly HotkeyManager hotkeyManager;
        private readonly HotkeyHandler hotkeyHandler;
        private readonly FormManager formManager;
        private readonly ContentInserter contentInserter = new ContentInserter();
        private readonly TextEditorHandler textEditorHandler;
        private readonly RecycleBinManager recycleBinManager;
        private readonly ArchiveManager archiveManager;
        /// <summary>
        /// Not readonly because the settings dialog replaces it, so that a new update URL takes
        /// effect.
        /// </summary>
        private UpdateManager updateManager;
        /// <summary>
        /// Set while the editor is being filled or cleared. Setting Rtf or Text raises TextChanged,
        /// and this flag stops SaveTemplateContent from writing the content it just loaded back
        /// into the template.
        /// </summary>
        private bool isLoadingTemplate;
        /// <summary>
        /// Resource keys that the language switch compares with item texts, so that context menu
        /// items without a Tag can get one. The designer items already carry NewFolder, NewTemplate
        /// and Delete.
        /// </summary>
        private static readonly string[] menuTextKeys = { "NewFolder", "NewTemplate", "Delete", "CreateCopy", "CreateLocalCopy" };

        public TreeView TreeViewControl => treeView1;

        public Form1()
        {
            // Settings come first, since both the language and the network setup read them.
            connectionSettings = ConnectionSettings.Load();
            // The saved language is set before any text is read from the resources.
            if (!string.IsNullOrEmpty(connectionSettings.Language))
            {
                LanguageManager.SetLanguage(connectionSettings.Language);
            }
            // InitializeComponent creates every control, so nothing above may touch one.
            // ApplyLanguage then fills the texts that the designer leaves empty.
            InitializeComponent();
            ApplyLanguage();
            // The window has no border, so the title bar panel and its label are both passed to
            // FormMover.
            FormMover.Attach(this, panel1);
            FormMover.Attach(this, label1);

            dataManager = new DataManager();
            dataManager.LoadData(treeView1);

            networkManager = new NetworkManager(treeView1, progressBar1, updateTimer, NetworkDataBase, hotkeys);
            // Only the corporate edition loads the network branch; it receives the saved
            // RemoteData hotkeys, which are kept by tree path.
            if (LicenseManager.IsCorporateVersion())
            {
                networkManager.Initialize(connectionSettings, dataManager, connectionSettings.RemoteHotkeys);
            }

            // Made after the RemoteData branch is loaded, since it looks for that branch once.
            contextMenuHandler = new ContextMenuHandler(this, treeView1, dataManager, new TemplateManager(dataManager), new FolderManager(dataManager), hotkeys);

            // Walks the local folders and templates from DataManager into the hotkey table.
            AddLocalHotkeys(dataManager.Data.Folders, dataManager.Data.Templates);
            // GlobalHotkeyManager is given the window handle; reading Handle creates the handle if
            // it does not exist yet.
            globalHotkeyManager = new GlobalHotkeyManager(Handle);
            // Keys.D1 is registered first, whether or not a template uses it, and then every key
            // in the table.
            foreach (var key in new[] { Keys.D1 }.Concat(hotkeys.Keys))
            {
                RegisterGlobalHotkey(key);
            }
            hotkeyManager = new HotkeyManager(hotkeys, globalHotkeyManager);
            formManager = new FormManager(treeView1, this);
            // The insert callback passes this form to ContentInserter, which can then reach
            // lastActiveWindow.
            hotkeyHandler = new HotkeyHandler(hotkeys, formManager.OpenForm2, template => contentInserter.InsertTemplateContent(this, template));
            globalHotkeyManager.HotkeyPressed += GlobalHotkeyManager_HotkeyPressed;

            textEditorHandler = new TextEditorHandler(richTextBox1, buttonBold, buttonItalic, buttonUnderline, buttonStrikethrough, buttonHighlight, buttonTextColor);
            recycleBinManager = new RecycleBinManager(this, treeView1, dataManager, buttonTrash);
            archiveManager = new ArchiveManager(dataManager);
            updateManager = new UpdateManager(AppInfo.Version, connectionSettings.UpdateUrl, connectionSettings);

            UpdateLicenseDependentUI();
            // No template is selected yet, so the editor starts empty and locked.
            DisableTemplateEditing();
            // The check is started without being awaited, so the constructor does not wait for the
            // network; its task is discarded.
            if (connectionSettings.AutoUpdate && !string.IsNullOrEmpty(connectionSettings.UpdateUrl))
            {
                _ = updateManager.CheckForUpdates();
            }
        }

        /// <summary>
        /// Sets every visible text for the current language. Context menu items are translated
        /// through their string Tag, so an item without one keeps its text. Only item 0 of
        /// comboBoxHotkey, the blank no-key entry, is translated.
        /// </summary>
        private void ApplyLanguage()
        {
            buttonActivate.Text = LanguageManager.GetString("ActivateButton");
            buttonSettings.Text = LanguageManager.GetString("SettingsButton");
            NetworkDataBase.Text = LanguageManager.GetString("NetworkDataBaseButton");
            buttonCheckUpdates.Text = LanguageManager.GetString("CheckUpdatesButton");
            buttonArchive.Text = LanguageManager.GetString("ArchiveButton");
            buttonTrash.Text = LanguageManager.GetString("RecycleBinFormTitle");
            buttonHelp.Text = LanguageManager.GetString("HelpButton");
            buttonBold.Text = LanguageManager.GetString("BoldButton");
            buttonItalic.Text = LanguageManager.GetString("ItalicButton");
            buttonUnderline.Text = LanguageManager.GetString("UnderlineButton");
            buttonStrikethrough.Text = LanguageManager.GetString("StrikethroughButton");
            buttonFont.Text = LanguageManager.GetString("FontButton");
            buttonHighlight.Text = LanguageManager.GetString("HighlightButton");
            buttonTextColor.Text = LanguageManager.GetString("TextColorButton");
            labelHotkey.Text = LanguageManager.GetString("HotkeyLabel");
            comboBoxHotkey.Items[0] = LanguageManager.GetString("HotkeyNone");
            buttonAddAttachment.Text = LanguageManager.GetString("AddAttachmentButton");
            foreach (ToolStripItem item in contextMenuStrip1.Items)
            {
                if (item.Tag is string key)
                {
                    item.Text = LanguageManager.GetString(key);
                }
            }
        }

        /// <summary>
        /// Shows Activate only while not activated, and the network database and Archive only for
        /// the corporate edition.
        /// </summary>
        public void UpdateLicenseDependentUI()
        {
            buttonActivate.Visible = !LicenseManager.IsActivated();
            bool isCorporate = LicenseManager.IsCorporateVersion();
            NetworkDataBase.Visible = isCorporate;
            buttonArchive.Visible = isCorporate;
        }

        /// <summary>
        /// Fills the hotkey table depth-first: the templates of the given level come first, then
        /// each subfolder's. Keys.None is skipped, and a key already present keeps its template.
        /// For example, if a root template and a subfolder template both use Ctrl+3, the root one
        /// wins. The Where filter is lazy, so a duplicate inside the same list is also caught.
        /// </summary>
        private void AddLocalHotkeys(List<Folder> folders, List<Template> templates)
        {
            foreach (var template in templates.Where(t => t.Hotkey != Keys.None && !hotkeys.ContainsKey(t.Hotkey)))
            {
                hotkeys[template.Hotkey] = template;
            }
            foreach (var folder in folders)
            {
                AddLocalHotkeys(folder.SubFolders, folder.Templates);
            }
        }

        /// <summary>
        /// Only InvalidOperationException is caught. A key that fails is reported and the caller's
        /// loop goes on, so one failed key does not stop start-up.
        /// </summary>
        private void RegisterGlobalHotkey(Keys key)
        {
            try
            {
                globalHotkeyManager.RegisterHotkey(key);
            }
            catch (InvalidOperationException ex)
            {
                MessageBox.Show(string.Format(LanguageManager.GetString("RegisterHotkeyFailedWithError"), key, ex.Message));
            }
        }

        /// <summary>
        /// Each message is first offered to GlobalHotkeyManager, and only the messages it does not
        /// handle reach the base form. The null check covers messages that arrive while the handle
        /// is being created, before the manager exists.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (globalHotkeyManager == null || !globalHotkeyManager.ProcessMessage(m))
            {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// The window in front is taken before anything here can take the focus.
        /// </summary>
        private void GlobalHotkeyManager_HotkeyPressed(object sender, Keys key)
        {
            lastActiveWindow = WinAPI.GetForegroundWindow();
            hotkeyHandler.HandleKeyPress(sender, key);
        }

        /// <summary>
        /// A node belongs to the network branch when it or any of its ancestors has the text
        /// RemoteData. For example, Greeting under Sales under RemoteData climbs Greeting and
        /// Sales, then matches; a root node that does not match reaches a null Parent and returns
        /// false.
        /// </summary>
        private static bool IsInRemoteData(TreeNode node)
        {
            return node != null && (node.Text == "RemoteData" || IsInRemoteData(node.Parent));
        }

        public void AddToRecycleBin(string name, object tag)
        {
            // Forwards to RecycleBinManager, which owns the bin.
            recycleBinManager.AddToRecycleBin(name, tag);
        }

        /// <summary>
        /// Clears the editor while isLoadingTemplate is set, so that clearing does not save empty
        /// content into a template. It then locks both the editor and the hotkey box.
        /// </summary>
        public void DisableTemplateEditing()
        {
            isLoadingTemplate = true;
            richTextBox1.Clear();
            // Index 0 is the blank entry that means no hotkey.
            comboBoxHotkey.SelectedIndex = 0;
            listBoxAttachments.Items.Clear();
            isLoadingTemplate = false;
            SetEditingEnabled(false, false);
        }

        /// <summary>
        /// Loads the selected template into the editor. A RemoteData template is shown read-only,
        /// but its hotkey can still be set.
        /// </summary>
        public void UpdateTemplateEditingState()
        {
            if (!(treeView1.SelectedNode?.Tag is Template template))
            {
                DisableTemplateEditing();
                return;
            }

            isLoadingTemplate = true;
            // RTF is used when present. Plain Content is the fallback for templates without
            // formatting, and null becomes empty text.
            if (!string.IsNullOrEmpty(template.RtfContent))
            {
                richTextBox1.Rtf = template.RtfContent;
            }
            else
            {
                richTextBox1.Text = template.Content ?? string.Empty;
            }
            // The combo index is not stored; HotkeyManager derives it from the template's key.
            comboBoxHotkey.SelectedIndex = hotkeyManager.GetHotkeyIndex(template.Hotkey);
            listBoxAttachments.Items.Clear();
            // Only file names are listed; the files themselves are in the Attaches folder beside
            // the program.
            listBoxAttachments.Items.AddRange(template.AttachedFiles.ToArray());
            isLoadingTemplate = false;

            // Text and formatting can be edited only outside RemoteData, but the hotkey box is
            // enabled for any template.
            SetEditingEnabled(!IsInRemoteData(treeView1.SelectedNode), true);
            textEditorHandler.UpdateButtonStates();
        }

        /// <summary>
        /// canEdit switches the text box, every formatting button and the attachment button
        /// together; canSetHotkey switches only the hotkey box.
        /// </summary>
        private void SetEditingEnabled(bool canEdit, bool canSetHotkey)
        {
            richTextBox1.ReadOnly = !canEdit;
            foreach (var button in new[] { buttonBold, buttonItalic, buttonUnderline, buttonStrikethrough, buttonFont, buttonHighlight, buttonTextColor, buttonAddAttachment })
            {
                button.Enabled = canEdit;
            }
            comboBoxHotkey.Enabled = canSetHotkey;
        }

        private void SaveTemplateContent()
        {
            // Writes back only for an edit by the user: not while loading, not for a read-only
            // template, and only when a template is selected. Both plain text and RTF are stored,
            // and all the data is saved on every change, so each keystroke causes a save.
            if (!isLoadingTemplate && !richTextBox1.ReadOnly && treeView1.SelectedNode?.Tag is Template template)
            {
                template.Content = richTextBox1.Text;
                template.RtfContent = richTextBox1.Rtf;
                dataManager.SaveData();
            }
        }

        private void richTextBox1_TextChanged(object sender, EventArgs e)
        {
            SaveTemplateContent();
        }

        private void richTextBox1_SelectionChanged(object sender, EventArgs e)
        {
            // The ?. is needed because this event can fire before the constructor has created
            // textEditorHandler.
            textEditorHandler?.UpdateButtonStates();
        }

        /// <summary>
        /// Each format button changes the selection through TextEditorHandler and then saves
        /// explicitly, so the new RTF is stored.
        /// </summary>
        private void buttonBold_Click(object sender, EventArgs e)
        {
            textEditorHandler.ApplyBold();
            SaveTemplateContent();
        }

        private void buttonItalic_Click(object sender, EventArgs e)
        {
            textEditorHandler.ApplyItalic();
            SaveTemplateContent();
        }

        private void buttonUnderline_Click(object sender, EventArgs e)
        {
            textEditorHandler.ApplyUnderline();
            SaveTemplateContent();
        }

        private void buttonStrikethrough_Click(object sender, EventArgs e)
        {
            textEditorHandler.ApplyStrikethrough();
            SaveTemplateContent();
        }

        private void buttonFont_Click(object sender, EventArgs e)
        {
            textEditorHandler.ChangeFont();
            SaveTemplateContent();
        }

        private void buttonHighlight_Click(object sender, EventArgs e)
        {
            textEditorHandler.HighlightText();
            SaveTemplateContent();
        }

        private void buttonTextColor_Click(object sender, EventArgs e)
        {
            textEditorHandler.ChangeTextColor();
            SaveTemplateContent();
        }

        /// <summary>
        /// Acts on the user's choice only, then shows the key the template really has. A
        /// RemoteData template's key is kept by its tree path in the settings, since RemoteData.json
        /// is replaced on every refresh.
        /// </summary>
        private void comboBoxHotkey_SelectionChangeCommitted(object sender, EventArgs e)
        {
            TreeNode node = treeView1.SelectedNode;
            if (node?.Tag is Template template)
            {
                // HotkeyManager applies the chosen index to the template. The box is then set from
                // template.Hotkey, so it shows the key the template really has.
                hotkeyManager.SaveHotkey(template, comboBoxHotkey.SelectedIndex);
                comboBoxHotkey.SelectedIndex = hotkeyManager.GetHotkeyIndex(template.Hotkey);
                if (IsInRemoteData(node))
                {
                    // Removing first means choosing none leaves no entry, and any other key
                    // replaces the old one. Example: setting RemoteData\Sales\Greeting to Ctrl+5
                    // stores that path with Ctrl+5; setting it back to none deletes the entry.
                    connectionSettings.RemoteHotkeys.Remove(node.FullPath);
                    if (template.Hotkey != Keys.None)
                    {
                        connectionSettings.RemoteHotkeys[node.FullPath] = template.Hotkey;
                    }
                    connectionSettings.Save();
                }
                else
                {
                    // Local template hotkeys are stored in Data and saved with it.
                    dataManager.SaveData();
                }
            }
        }

        /// <summary>
        /// The chosen file is copied into Attaches and the template keeps its name only.
        /// </summary>
        private void buttonAddAttachment_Click(object sender, EventArgs e)
        {
            if (treeView1.SelectedNode?.Tag is Template template)
            {
                using (var openFileDialog = new OpenFileDialog())
                {
                    if (openFileDialog.ShowDialog(this) == DialogResult.OK)
                    {
                        // The folder sits beside the executable; CreateDirectory does nothing if
                        // it already exists.
                        string attachesPath = Path.Combine(Application.StartupPath, "Attaches");
                        string fileName = Path.GetFileName(openFileDialog.FileName);
                        Directory.CreateDirectory(attachesPath);
                        // Overwrite is on, so a file with the same name replaces the earlier copy,
                        // while the name is added to the list only once.
                        File.Copy(openFileDialog.FileName, Path.Combine(attachesPath, fileName), true);
                        if (!template.AttachedFiles.Contains(fileName))
                        {
                            template.AttachedFiles.Add(fileName);
                            listBoxAttachments.Items.Add(fileName);
                        }
                        dataManager.SaveData();
                    }
                }
            }
        }

        private void treeView1_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Double-click starts an edit only outside RemoteData; BeforeLabelEdit also blocks any
            // other way of starting one there.
            if (!IsInRemoteData(e.Node))
            {
                e.Node.BeginEdit();
            }
        }

        private void treeView1_BeforeLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            e.CancelEdit = IsInRemoteData(e.Node);
        }

        private void treeView1_AfterLabelEdit(object sender, NodeLabelEditEventArgs e)
        {
            // Label is null when the edit is cancelled. Null or blank text cancels the edit, so
            // the node keeps its old name.
            if (string.IsNullOrWhiteSpace(e.Label))
            {
                e.CancelEdit = true;
                return;
            }
            if (e.Node.Tag is Folder folder)
            {
                folder.Name = e.Label;
            }
            else if (e.Node.Tag is Template template)
            {
                template.Name = e.Label;
            }
            // Saves after every accepted rename.
            dataManager.SaveData();
        }

        private void newFolderMenuItem_Click(object sender, EventArgs e)
        {
            contextMenuHandler.CreateNewFolder();
        }

        private void newTemplateMenuItem_Click(object sender, EventArgs e)
        {
            contextMenuHandler.CreateNewTemplate();
        }

        private void deleteMenuItem_Click(object sender, EventArgs e)
        {
            contextMenuHandler.DeleteNode();
        }

        private void buttonActivate_Click(object sender, EventArgs e)
        {
            LicenseManager.ShowActivationForm();
        }

        private void NetworkDataBase_Click(object sender, EventArgs e)
        {
            networkManager.ConnectNetworkDatabase(connectionSettings);
        }

        private void updateTimer_Tick(object sender, EventArgs e)
        {
            // On each timer tick a quiet refresh runs, passing false unlike the button. It is
            // skipped while a connection is still in progress, so refreshes do not overlap.
            if (!networkManager.IsConnecting)
            {
                networkManager.ConnectNetworkDatabase(connectionSettings, false);
            }
        }

        private async void buttonCheckUpdates_Click(object sender, EventArgs e)
        {
            // async void is the form an event handler needs in order to await; true marks a check
            // the user asked for.
            await updateManager.CheckForUpdates(true);
        }

        private void buttonArchive_Click(object sender, EventArgs e)
        {
            archiveManager.GenerateArchive();
        }

        /// <summary>
        /// A restored folder is added to the data's flat folder list with its subfolders, so the
        /// data is rebuilt from the tree afterwards.
        /// </summary>
        private void buttonTrash_Click(object sender, EventArgs e)
        {
            using (var form7 = new Form7(recycleBinManager))
            {
                form7.ShowDialog(this);
            }
            // Runs after the dialog closes, whatever was restored in it.
            dataManager.SaveTreeViewStructure(treeView1);
        }

        private void buttonHelp_Click(object sender, EventArgs e)
        {
            using (var form6 = new Form6())
            {
                form6.ShowDialog(this);
            }
        }

        /// <summary>
        /// Edits the connection and update settings. OK saves them; with a database path set, the
        /// corporate edition connects at once.
        /// </summary>
        private void buttonSettings_Click(object sender, EventArgs e)
        {
            // The dialog is built in code as a two-column table. Each text field takes a label
            // cell and a box cell, and each check box spans both columns, so controls fill the
            // rows in the order they are added.
            using (var settingsForm = new Form())
            {
                var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(8) };
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                TextBox AddTextBox(string name, string labelKey, string value)
                {
                    var textBox = new TextBox { Name = name, Text = value, Dock = DockStyle.Fill };
                    table.Controls.Add(new Label { Text = LanguageManager.GetString(labelKey), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft });
                    table.Controls.Add(textBox);
                    return textBox;
                }
                CheckBox AddCheckBox(string name, string textKey, bool value)
                {
                    var checkBox = new CheckBox { Name = name, Text = LanguageManager.GetString(textKey), Checked = value, Dock = DockStyle.Fill };
                    table.Controls.Add(checkBox);
                    table.SetColumnSpan(checkBox, 2);
                    return checkBox;
                }
                var databasePath = AddTextBox("databasePath", "DatabasePathLabel", connectionSettings.DatabasePath);
                var username = AddTextBox("username", "UsernameLabel", connectionSettings.Username);
                var password = AddTextBox("password", "PasswordLabel", connectionSettings.Password);
                password.UseSystemPasswordChar = true;
                var useDomainAuth = AddCheckBox("useDomainAuth", "DomainAuthCheckBox", connectionSettings.UseDomainAuth);
                var proxyEnabled = AddCheckBox("proxyEnabled", "ProxyCheckBox", connectionSettings.ProxyEnabled);
                var proxyAddress = AddTextBox("proxyAddress", "ProxyAddressLabel", connectionSettings.ProxyAddress);
                var updateUrl = AddTextBox("updateUrl", "UpdateUrlLabel", connectionSettings.UpdateUrl);
                var autoUpdate = AddCheckBox("autoUpdate", "AutoUpdateCheckBox", connectionSettings.AutoUpdate);
                // Both buttons carry a DialogResult, so either one closes the modal dialog with
                // that result; AcceptButton and CancelButton map Enter and Esc to them.
                var okButton = new Button { Text = LanguageManager.GetString("OkButton"), DialogResult = DialogResult.OK };
                var cancelButton = new Button { Text = LanguageManager.GetString("CancelButton"), DialogResult = DialogResult.Cancel };
                table.Controls.Add(okButton);
                table.Controls.Add(cancelButton);

                settingsForm.Controls.Add(table);
                settingsForm.AcceptButton = okButton;
                settingsForm.CancelButton = cancelButton;
                settingsForm.Text = LanguageManager.GetString("SettingsFormTitle");
                settingsForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                settingsForm.MaximizeBox = false;
                settingsForm.MinimizeBox = false;
                settingsForm.ClientSize = new Size(460, 300);
                settingsForm.StartPosition = FormStartPosition.CenterParent;

                // Values are copied only on OK; Cancel leaves the settings as they were.
                if (settingsForm.ShowDialog(this) == DialogResult.OK)
                {
                    connectionSettings.DatabasePath = databasePath.Text;
                    connectionSettings.Username = username.Text;
                    connectionSettings.Password = password.Text;
                    connectionSettings.UseDomainAuth = useDomainAuth.Checked;
                    connectionSettings.ProxyEnabled = proxyEnabled.Checked;
                    connectionSettings.ProxyAddress = proxyAddress.Text;
                    connectionSettings.UpdateUrl = updateUrl.Text;
                    connectionSettings.AutoUpdate = autoUpdate.Checked;
                    connectionSettings.Save();
                    // Rebuilt because UpdateManager receives the update URL when it is
                    // constructed.
                    updateManager = new UpdateManager(AppInfo.Version, connectionSettings.UpdateUrl, connectionSettings);
                    if (LicenseManager.IsCorporateVersion() && !string.IsNullOrEmpty(connectionSettings.DatabasePath))
                    {
                        networkManager.ConnectNetworkDatabase(connectionSettings);
                    }
                }
            }
        }

        /// <summary>
        /// Menu items are found again by their text, so the items that ContextMenuHandler added
        /// get their keys from their old text before the language changes.
        /// </summary>
        private void comboBoxLanguage_SelectionChangeCommitted(object sender, EventArgs e)
        {
            // Items that have a Tag keep it. Any other item gets the key whose text in the current
            // language equals the item's text, or null when none matches. This must run before
            // SetLanguage, while the texts still match the old language.
            foreach (ToolStripItem item in contextMenuStrip1.Items)
            {
                item.Tag = item.Tag ?? menuTextKeys.FirstOrDefault(key => LanguageManager.GetString(key) == item.Text);
            }
            // Index 1 is English; any other index means Russian, following the item order Русский,
            // English.
            connectionSettings.Language = comboBoxLanguage.SelectedIndex == 1 ? "en" : "ru";
            LanguageManager.SetLanguage(connectionSettings.Language);
            connectionSettings.Save();
            ApplyLanguage();
        }

        private void buttonMinimize_Click(object sender, EventArgs e)
        {
            // The window is also hidden, so only a click on the tray icon brings it back.
            FormActions.MinimizeForm(this);
            Hide();
        }

        private void notifyIcon1_MouseClick(object sender, MouseEventArgs e)
        {
            // Shows the window again, restores its size and brings it to the front.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void buttonClose_Click(object sender, EventArgs e)
        {
            // FormActions receives the tree save as a callback.
            FormActions.CloseForm(this, () => dataManager.SaveTreeViewStructure(treeView1));
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Global hotkeys are released, the refresh timer is stopped and the tray icon is
            // hidden, so that none of them outlives the window.
            globalHotkeyManager.UnregisterAll();
            updateTimer.Stop();
            notifyIcon1.Visible = false;
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds and lays out every control. The form adds panel2, which fills, first and panel1
        /// last; WinForms docks the last added control first, so the title bar is at the top, the
        /// button row below it, the tree on the left and the editor takes the rest. Context menu
        /// items get only a Tag and their click handler, and ApplyLanguage gives them their text.
        /// updateTimer ticks every 60000 ms.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            panel1 = new System.Windows.Forms.Panel();
            label1 = new System.Windows.Forms.Label();
            comboBoxLanguage = new System.Windows.Forms.ComboBox();
            buttonMinimize = new System.Windows.Forms.Button();
            buttonClose = new System.Windows.Forms.Button();
            flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            buttonActivate = new System.Windows.Forms.Button();
            buttonSettings = new System.Windows.Forms.Button();
            NetworkDataBase = new System.Windows.Forms.Button();
            buttonCheckUpdates = new System.Windows.Forms.Button();
            buttonArchive = new System.Windows.Forms.Button();
            buttonTrash = new System.Windows.Forms.Button();
            buttonHelp = new System.Windows.Forms.Button();
            progressBar1 = new System.Windows.Forms.ProgressBar();
            treeView1 = new System.Windows.Forms.TreeView();
            imageList1 = new System.Windows.Forms.ImageList(components);
            contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(components);
            panel2 = new System.Windows.Forms.Panel();
            flowLayoutPanel2 = new System.Windows.Forms.FlowLayoutPanel();
            buttonBold = new System.Windows.Forms.Button();
            buttonItalic = new System.Windows.Forms.Button();
            buttonUnderline = new System.Windows.Forms.Button();
            buttonStrikethrough = new System.Windows.Forms.Button();
            buttonFont = new System.Windows.Forms.Button();
            buttonHighlight = new System.Windows.Forms.Button();
            buttonTextColor = new System.Windows.Forms.Button();
            labelHotkey = new System.Windows.Forms.Label();
            comboBoxHotkey = new System.Windows.Forms.ComboBox();
            richTextBox1 = new System.Windows.Forms.RichTextBox();
            panel3 = new System.Windows.Forms.Panel();
            listBoxAttachments = new System.Windows.Forms.ListBox();
            buttonAddAttachment = new System.Windows.Forms.Button();
            notifyIcon1 = new System.Windows.Forms.NotifyIcon(components);
            updateTimer = new System.Windows.Forms.Timer(components);
            panel1.SuspendLayout();
            flowLayoutPanel1.SuspendLayout();
            panel2.SuspendLayout();
            flowLayoutPanel2.SuspendLayout();
            panel3.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.Silver;
            panel1.Controls.Add(label1);
            panel1.Controls.Add(comboBoxLanguage);
            panel1.Controls.Add(buttonMinimize);
            panel1.Controls.Add(buttonClose);
            panel1.Dock = System.Windows.Forms.DockStyle.Top;
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(900, 33);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Dock = System.Windows.Forms.DockStyle.Left;
            label1.Font = new System.Drawing.Font("Segoe UI", 14F, System.Drawing.FontStyle.Bold);
            label1.ForeColor = System.Drawing.SystemColors.Highlight;
            label1.Image = Properties.Resources.Clipboard;
            label1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            label1.Name = "label1";
            label1.Text = "    EasyPaste " + AppInfo.Version;
            // 
            // comboBoxLanguage
            // 
            comboBoxLanguage.Dock = System.Windows.Forms.DockStyle.Right;
            comboBoxLanguage.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBoxLanguage.Items.AddRange(new object[] { "Русский", "English" });
            comboBoxLanguage.Name = "comboBoxLanguage";
            comboBoxLanguage.Size = new System.Drawing.Size(90, 23);
            comboBoxLanguage.SelectedIndex = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName == "en" ? 1 : 0;
            comboBoxLanguage.SelectionChangeCommitted += comboBoxLanguage_SelectionChangeCommitted;
            // 
            // buttonMinimize
            // 
            buttonMinimize.Dock = System.Windows.Forms.DockStyle.Right;
            buttonMinimize.FlatAppearance.BorderSize = 0;
            buttonMinimize.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            buttonMinimize.Name = "buttonMinimize";
            buttonMinimize.Size = new System.Drawing.Size(33, 33);
            buttonMinimize.Text = "_";
            buttonMinimize.Click += buttonMinimize_Click;
            // 
            // buttonClose
            // 
            buttonClose.Dock = System.Windows.Forms.DockStyle.Right;
            buttonClose.FlatAppearance.BorderSize = 0;
            buttonClose.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            buttonClose.Image = Properties.Resources.close;
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new System.Drawing.Size(33, 33);
            buttonClose.Text = "X";
            buttonClose.Click += buttonClose_Click;
            // 
            // flowLayoutPanel1
            // 
            flowLayoutPanel1.Controls.AddRange(new System.Windows.Forms.Control[] { buttonActivate, buttonSettings, NetworkDataBase, buttonCheckUpdates, buttonArchive, buttonTrash, buttonHelp, progressBar1 });
            flowLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Top;
            flowLayoutPanel1.Name = "flowLayoutPanel1";
            flowLayoutPanel1.Size = new System.Drawing.Size(900, 34);
            buttonActivate.AutoSize = true;
            buttonActivate.Name = "buttonActivate";
            buttonActivate.Click += buttonActivate_Click;
            buttonSettings.AutoSize = true;
            buttonSettings.Name = "buttonSettings";
            buttonSettings.Click += buttonSettings_Click;
            NetworkDataBase.AutoSize = true;
            NetworkDataBase.Image = Properties.Resources.disconnect;
            NetworkDataBase.Name = "NetworkDataBase";
            NetworkDataBase.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            NetworkDataBase.Click += NetworkDataBase_Click;
            buttonCheckUpdates.AutoSize = true;
            buttonCheckUpdates.Name = "buttonCheckUpdates";
            buttonCheckUpdates.Click += buttonCheckUpdates_Click;
            buttonArchive.AutoSize = true;
            buttonArchive.Name = "buttonArchive";
            buttonArchive.Click += buttonArchive_Click;
            buttonTrash.AutoSize = true;
            buttonTrash.Name = "buttonTrash";
            buttonTrash.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
            buttonTrash.Click += buttonTrash_Click;
            buttonHelp.AutoSize = true;
            buttonHelp.Name = "buttonHelp";
            buttonHelp.Click += buttonHelp_Click;
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(120, 23);
            progressBar1.Visible = false;
            // 
            // imageList1
            // 
            imageList1.Images.Add(Properties.Resources.folder);
            imageList1.Images.Add(Properties.Resources.template);
            // 
            // contextMenuStrip1
            // 
            contextMenuStrip1.Items.Add(new System.Windows.Forms.ToolStripMenuItem(null, null, newFolderMenuItem_Click) { Tag = "NewFolder" });
            contextMenuStrip1.Items.Add(new System.Windows.Forms.ToolStripMenuItem(null, null, newTemplateMenuItem_Click) { Tag = "NewTemplate" });
            contextMenuStrip1.Items.Add(new System.Windows.Forms.ToolStripMenuItem(null, null, deleteMenuItem_Click) { Tag = "Delete" });
            contextMenuStrip1.Name = "contextMenuStrip1";
            // 
            // treeView1
            // 
            treeView1.ContextMenuStrip = contextMenuStrip1;
            treeView1.Dock = System.Windows.Forms.DockStyle.Left;
            treeView1.HideSelection = false;
            treeView1.ImageIndex = 0;
            treeView1.ImageList = imageList1;
            treeView1.LabelEdit = true;
            treeView1.Name = "treeView1";
            treeView1.SelectedImageIndex = 0;
            treeView1.Size = new System.Drawing.Size(260, 533);
            treeView1.BeforeLabelEdit += treeView1_BeforeLabelEdit;
            treeView1.AfterLabelEdit += treeView1_AfterLabelEdit;
            treeView1.NodeMouseDoubleClick += treeView1_NodeMouseDoubleClick;
            // 
            // panel2
            // 
            panel2.Controls.Add(richTextBox1);
            panel2.Controls.Add(panel3);
            panel2.Controls.Add(flowLayoutPanel2);
            panel2.Dock = System.Windows.Forms.DockStyle.Fill;
            panel2.Name = "panel2";
            // 
            // flowLayoutPanel2
            // 
            flowLayoutPanel2.Controls.AddRange(new System.Windows.Forms.Control[] { buttonBold, buttonItalic, buttonUnderline, buttonStrikethrough, buttonFont, buttonHighlight, buttonTextColor, labelHotkey, comboBoxHotkey });
            flowLayoutPanel2.Dock = System.Windows.Forms.DockStyle.Top;
            flowLayoutPanel2.Name = "flowLayoutPanel2";
            flowLayoutPanel2.Size = new System.Drawing.Size(640, 34);
            buttonBold.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Bold);
            buttonBold.Name = "buttonBold";
            buttonBold.Size = new System.Drawing.Size(30, 27);
            buttonBold.Click += buttonBold_Click;
            buttonItalic.Font = new System.Drawing.Font("Segoe UI", 9.75F, System.Drawing.FontStyle.Italic);
            buttonItalic.Name = "buttonItalic";
            buttonItalic.Size = new System.Drawing.Size(30, 27);
            buttonItalic.Click += buttonItalic_Click;
            buttonUnderline.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Underline);
            buttonUnderline.Name = "buttonUnderline";
            buttonUnderline.Size = new System.Drawing.Size(30, 27);
            buttonUnderline.Click += buttonUnderline_Click;
            buttonStrikethrough.Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Strikeout);
            buttonStrikethrough.Name = "buttonStrikethrough";
            buttonStrikethrough.Size = new System.Drawing.Size(30, 27);
            buttonStrikethrough.Click += buttonStrikethrough_Click;
            buttonFont.AutoSize = true;
            buttonFont.Name = "buttonFont";
            buttonFont.Click += buttonFont_Click;
            buttonHighlight.AutoSize = true;
            buttonHighlight.Name = "buttonHighlight";
            buttonHighlight.Click += buttonHighlight_Click;
            buttonTextColor.AutoSize = true;
            buttonTextColor.Name = "buttonTextColor";
            buttonTextColor.Click += buttonTextColor_Click;
            labelHotkey.AutoSize = true;
            labelHotkey.Margin = new System.Windows.Forms.Padding(8, 8, 0, 0);
            labelHotkey.Name = "labelHotkey";
            // 
            // comboBoxHotkey
            // 
            comboBoxHotkey.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            comboBoxHotkey.Items.AddRange(new object[] { "", "Ctrl+0", "Ctrl+2", "Ctrl+3", "Ctrl+4", "Ctrl+5", "Ctrl+6", "Ctrl+7", "Ctrl+8", "Ctrl+9" });
            comboBoxHotkey.Name = "comboBoxHotkey";
            comboBoxHotkey.Size = new System.Drawing.Size(90, 23);
            comboBoxHotkey.SelectionChangeCommitted += comboBoxHotkey_SelectionChangeCommitted;
            // 
            // richTextBox1
            // 
            richTextBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            richTextBox1.Name = "richTextBox1";
            richTextBox1.HideSelection = false;
            richTextBox1.TextChanged += richTextBox1_TextChanged;
            richTextBox1.SelectionChanged += richTextBox1_SelectionChanged;
            // 
            // panel3
            // 
            panel3.Controls.Add(listBoxAttachments);
            panel3.Controls.Add(buttonAddAttachment);
            panel3.Dock = System.Windows.Forms.DockStyle.Bottom;
            panel3.Name = "panel3";
            panel3.Size = new System.Drawing.Size(640, 100);
            listBoxAttachments.Dock = System.Windows.Forms.DockStyle.Fill;
            listBoxAttachments.Name = "listBoxAttachments";
            buttonAddAttachment.Dock = System.Windows.Forms.DockStyle.Bottom;
            buttonAddAttachment.Name = "buttonAddAttachment";
            buttonAddAttachment.Size = new System.Drawing.Size(640, 27);
            buttonAddAttachment.Click += buttonAddAttachment_Click;
            // 
            // notifyIcon1
            // 
            notifyIcon1.Icon = System.Drawing.Icon.FromHandle(new System.Drawing.Bitmap(Properties.Resources.Clipboard).GetHicon());
            notifyIcon1.Text = "EasyPaste";
            notifyIcon1.Visible = true;
            notifyIcon1.MouseClick += notifyIcon1_MouseClick;
            // 
            // updateTimer
            // 
            updateTimer.Interval = 60000;
            updateTimer.Tick += updateTimer_Tick;
            // 
            // Form1
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            BackColor = System.Drawing.Color.WhiteSmoke;
            ClientSize = new System.Drawing.Size(900, 600);
            Controls.Add(panel2);
            Controls.Add(treeView1);
            Controls.Add(flowLayoutPanel1);
            Controls.Add(panel1);
            Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Name = "Form1";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "EasyPaste";
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            flowLayoutPanel1.ResumeLayout(false);
            flowLayoutPanel1.PerformLayout();
            panel2.ResumeLayout(false);
            flowLayoutPanel2.ResumeLayout(false);
            flowLayoutPanel2.PerformLayout();
            panel3.ResumeLayout(false);
            ResumeLayout(false);
        }

        /// <summary>
        /// Holds the image list, the context menu, the tray icon and the timer, and is disposed in
        /// Dispose.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ComboBox comboBoxLanguage;
        private System.Windows.Forms.Button buttonMinimize;
        private System.Windows.Forms.Button buttonClose;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button buttonActivate;
        private System.Windows.Forms.Button buttonSettings;
        private System.Windows.Forms.Button NetworkDataBase;
        private System.Windows.Forms.Button buttonCheckUpdates;
        private System.Windows.Forms.Button buttonArchive;
        private System.Windows.Forms.Button buttonTrash;
        private System.Windows.Forms.Button buttonHelp;
        /// <summary>
        /// Hidden at first and handed to NetworkManager.
        /// </summary>
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.TreeView treeView1;
        private System.Windows.Forms.ImageList imageList1;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip1;
        private System.Windows.Forms.Panel panel2;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel2;
        private System.Windows.Forms.Button buttonBold;
        private System.Windows.Forms.Button buttonItalic;
        private System.Windows.Forms.Button buttonUnderline;
        private System.Windows.Forms.Button buttonStrikethrough;
        private System.Windows.Forms.Button buttonFont;
        private System.Windows.Forms.Button buttonHighlight;
        private System.Windows.Forms.Button buttonTextColor;
        private System.Windows.Forms.Label labelHotkey;
        /// <summary>
        /// Its index is converted to and from a key by HotkeyManager; index 0 means no key.
        /// </summary>
        private System.Windows.Forms.ComboBox comboBoxHotkey;
        private System.Windows.Forms.RichTextBox richTextBox1;
        private System.Windows.Forms.Panel panel3;
        private System.Windows.Forms.ListBox listBoxAttachments;
        private System.Windows.Forms.Button buttonAddAttachment;
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        /// <summary>
        /// Handed to NetworkManager; each tick, once a minute, starts a quiet refresh.
        /// </summary>
        private System.Windows.Forms.Timer updateTimer;
    }
}
