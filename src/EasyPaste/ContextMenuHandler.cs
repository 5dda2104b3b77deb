/*
 * Runs the template tree's selection, context menu and its create, copy and delete commands,
 * keeping the TreeView nodes, the lists in DataManager and the shared hotkeys map in step. Each
 * node's Tag holds its Folder or Template. Any node whose text is RemoteData is read-only, and so
 * is everything under it: creating or deleting there is refused, and such nodes offer a local copy
 * instead of a plain copy. The mouse and AfterSelect handlers maintain selectedNodes, which is the
 * set that Delete acts on, and the visibility of the menu items. Each command that changes data
 * calls DataManager.SaveData, and deleted nodes go to the main form's recycle bin.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace EasyPaste
{
    public class ContextMenuHandler
    {
        private TreeView treeView;
        private DataManager dataManager;
        private TemplateManager templateManager;
        private FolderManager folderManager;
        /// <summary>
        /// Nodes that Delete acts on. Shift-selected nodes are added and painted in highlight
        /// colors, and a plain selection resets the list to just that node.
        /// </summary>
        private List<TreeNode> selectedNodes = new List<TreeNode>();
        /// <summary>
        /// Shared with the form and keyed by key, so each key maps to one template. Entries are
        /// removed here when their templates are deleted.
        /// </summary>
        private Dictionary<Keys, Template> hotkeys;
        private Form1 mainForm;

        /// <summary>
        /// The tree must already carry a ContextMenuStrip, because the copy items are appended to
        /// it. The local-copy item is added only if a RemoteData node exists at the time of
        /// construction.
        /// </summary>
        public ContextMenuHandler(Form1 form, TreeView treeView, DataManager dataManager, TemplateManager templateManager, FolderManager folderManager, Dictionary<Keys, Template> hotkeys)
        {
            this.mainForm = form;
            this.treeView = treeView;
            this.dataManager = dataManager;
            this.templateManager = templateManager;
            this.folderManager = folderManager;
            this.hotkeys = hotkeys;

            treeView.AfterSelect += TreeView_AfterSelect;
            treeView.KeyDown += TreeView_KeyDown;
            treeView.MouseDown += TreeView_MouseDown;

            // Sprawdzanie, czy istnieje podobszar RemoteData
            if (HasRemoteDataFolder(treeView.Nodes))
            {
                ToolStripMenuItem createLocalCopyMenuItem = new ToolStripMenuItem(LanguageManager.GetString("CreateLocalCopy"));
                createLocalCopyMenuItem.Click += CreateLocalCopyMenuItem_Click;
                treeView.ContextMenuStrip.Items.Add(createLocalCopyMenuItem);
            }

            ToolStripMenuItem createCopyMenuItem = new ToolStripMenuItem(LanguageManager.GetString("CreateCopy"));
            createCopyMenuItem.Click += CreateCopyMenuItem_Click;
            treeView.ContextMenuStrip.Items.Add(createCopyMenuItem);
        }
        /// <summary>
        /// Depth-first search of the whole tree. A node counts only when its Text equals RemoteData
        /// exactly.
        /// </summary>
        private bool HasRemoteDataFolder(TreeNodeCollection nodes)
        {
            foreach (TreeNode node in nodes)
            {
                if (node.Text == "RemoteData")
                {
                    return true;
                }
                if (HasRemoteDataFolder(node.Nodes))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Runs on every mouse press. It moves the selection for right clicks, resets the menu's
        /// item visibility and clears the selection when the click lands on empty space.
        /// </summary>
        private void TreeView_MouseDown(object sender, MouseEventArgs e)
        {
            TreeViewHitTestInfo hitTestInfo = treeView.HitTest(e.Location);
            bool isNodeClicked = hitTestInfo.Node != null;

            // A right click moves the selection to the node under the cursor, so menu commands
            // that read SelectedNode act on that node. Left clicks are left to the TreeView.
            if (e.Button == MouseButtons.Right && isNodeClicked && treeView.SelectedNode != hitTestInfo.Node)
            {
                treeView.SelectedNode = hitTestInfo.Node;
            }

            // Ukryj/pokaż odpowiednie elementy menu w zależności od kliknięcia
            foreach (ToolStripItem item in treeView.ContextMenuStrip.Items)
            {
                // New folder and new template stay visible even over empty space, where they
                // create at the root.
                if (item.Text == LanguageManager.GetString("NewFolder") || item.Text == LanguageManager.GetString("NewTemplate"))
                {
                    item.Visible = true;
                }
                else
                {
                    // Every other item needs a node under the cursor. "CreateLocalCopy" also needs
                    // that node to sit inside RemoteData, and "CreateCopy" needs it outside.
                    item.Visible = isNodeClicked && (item.Text != LanguageManager.GetString("CreateLocalCopy") || IsNodeInRemoteData(hitTestInfo.Node))
                        && (item.Text != LanguageManager.GetString("CreateCopy") || !IsNodeInRemoteData(hitTestInfo.Node));
                }
            }

            // Aktualizacja sposobu edytowania szablonów w zależności od kliknięcia na puste miejsce w TreeView
            if (!isNodeClicked)
            {
                // A click on empty space clears the selection, and the list that Delete works on,
                // so later create actions go to the root.
                treeView.SelectedNode = null;
                // Nodes added with Shift were painted in highlight colors, so their colors are
                // restored before the list is emptied.
                foreach (var node in selectedNodes)
                {
                    node.BackColor = treeView.BackColor;
                    node.ForeColor = treeView.ForeColor;
                }
                selectedNodes.Clear();
                mainForm.DisableTemplateEditing();
            }
        }
        /// <summary>
        /// Only Shift on its own counts, so Ctrl+Shift acts as a plain selection. Trace: clicking A
        /// gives [A]; Shift-clicking B gives [A, B] with B painted; a plain click on C restores B's
        /// colors and leaves [C]. The first node of a set enters the list unpainted, and
        /// Shift-reselecting a listed node adds no duplicate.
        /// </summary>
        private void TreeView_AfterSelect(object sender, TreeViewEventArgs e)
        {
            if (Control.ModifierKeys == Keys.Shift)
            {
                if (!selectedNodes.Contains(e.Node))
                {
                    selectedNodes.Add(e.Node);
                    e.Node.BackColor = SystemColors.Highlight;
                    e.Node.ForeColor = SystemColors.HighlightText;
                }
            }
            else
            {
                foreach (var node in selectedNodes)
                {
                    node.BackColor = treeView.BackColor;
                    node.ForeColor = treeView.ForeColor;
                }
                selectedNodes.Clear();
                selectedNodes.Add(e.Node);
            }

            // The menu is refreshed before the form's editing state, which is disabled when
            // nothing is selected.
            UpdateContextMenu();

            if (treeView.SelectedNode == null)
            {
                mainForm.DisableTemplateEditing();
            }
            else
            {
                mainForm.UpdateTemplateEditingState();
            }
        }
        /// <summary>
        /// Chooses between the two copy items based on whether SelectedNode lies inside RemoteData,
        /// and hides both when nothing is selected. The local-copy item may be absent, because it
        /// is only added when RemoteData existed at construction, hence the null checks.
        /// </summary>
        private void UpdateContextMenu()
        {
            var createLocalCopyMenuItem = treeView.ContextMenuStrip.Items.OfType<ToolStripMenuItem>()
                .FirstOrDefault(item => item.Text == LanguageManager.GetString("CreateLocalCopy"));
            var createCopyMenuItem = treeView.ContextMenuStrip.Items.OfType<ToolStripMenuItem>()
                .FirstOrDefault(item => item.Text == LanguageManager.GetString("CreateCopy"));

            if (treeView.SelectedNode == null)
            {
                if (createLocalCopyMenuItem != null)
                    createLocalCopyMenuItem.Visible = false;
                if (createCopyMenuItem != null)
                    createCopyMenuItem.Visible = false;
                return;
            }

            if (IsNodeInRemoteData(treeView.SelectedNode))
            {
                if (createLocalCopyMenuItem != null)
                    createLocalCopyMenuItem.Visible = true;
                if (createCopyMenuItem != null)
                    createCopyMenuItem.Visible = false;
                return;
            }
            else
            {
                if (createLocalCopyMenuItem != null)
                    createLocalCopyMenuItem.Visible = false;
                if (createCopyMenuItem != null)
                    createCopyMenuItem.Visible = true;
            }
        }
        private void TreeView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Delete)
            {
                DeleteSelectedNodes();
            }
        }
        /// <summary>
        /// The new folder nests under the selected node only when that node is a folder. A selected
        /// template or no selection puts it at the root, and FolderManager receives null as the
        /// parent name.
        /// </summary>
        public void CreateNewFolder()
        {
            var parentNode = treeView.SelectedNode;

            // Creation is blocked when the node or any ancestor is RemoteData, as for deletion.
            if (IsNodeInRemoteData(parentNode))
            {
                MessageBox.Show(LanguageManager.GetString("AddToRemoteDataErrorMessage"), LanguageManager.GetString("OperationNotAllowed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var parentFolderName = (parentNode?.Tag as Folder)?.Name;
            var newFolder = folderManager.AddNewFolder(parentFolderName);
            // The index is the position the node is about to take: for example, with 3 existing
            // children the new folder gets 3. With a template selected it goes to the root.
            newFolder.Index = parentNode?.Tag is Folder ? parentNode.Nodes.Count : treeView.Nodes.Count;

            var newFolderNode = new TreeNode(newFolder.Name) { Tag = newFolder, ImageIndex = 0, SelectedImageIndex = 0 };
            // The data object is created first, then the node is added, then everything is saved.
            if (parentNode != null && parentNode.Tag is Folder)
            {
                parentNode.Nodes.Add(newFolderNode);
                parentNode.Expand();
            }
            else
            {
                treeView.Nodes.Add(newFolderNode);
            }

            dataManager.SaveData();
        }
        /// <summary>
        /// A selected template puts the new template at the root, not in that template's folder. A
        /// node whose Tag is neither Folder nor Template falls through both branches, so only the
        /// save runs.
        /// </summary>
        public void CreateNewTemplate()
        {
            var selectedNode = treeView.SelectedNode;

            if (IsNodeInRemoteData(selectedNode))
            {
                MessageBox.Show(LanguageManager.GetString("AddToRemoteDataErrorMessage"), LanguageManager.GetString("OperationNotAllowed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            var selectedFolder = selectedNode?.Tag as Folder;

            if (selectedFolder != null)
            {
                var newTemplate = templateManager.AddNewTemplate(selectedFolder.Name);
                // As for folders, the index is the child count before the add: with 2 children the
                // new template gets 2.
                newTemplate.Index = selectedNode.Nodes.Count;

                var newTemplateNode = new TreeNode(newTemplate.Name) { Tag = newTemplate, ImageIndex = 1, SelectedImageIndex = 1 };
                selectedNode.Nodes.Add(newTemplateNode);
                selectedNode.Expand();
            }
            else if (selectedNode == null || selectedNode.Tag is Template)
            {
                var newTemplate = templateManager.AddNewTemplate(null);
                newTemplate.Index = treeView.Nodes.Count;

                var newTemplateNode = new TreeNode(newTemplate.Name) { Tag = newTemplate, ImageIndex = 1, SelectedImageIndex = 1 };
                treeView.Nodes.Add(newTemplateNode);
            }

            dataManager.SaveData();
        }
        /// <summary>
        /// Public entry for the menu, sharing the same path as the Delete key.
        /// </summary>
        public void DeleteNode()
        {
            DeleteSelectedNodes();
        }
        /// <summary>
        /// Refuses the whole batch if any node lies inside RemoteData. It asks for confirmation
        /// only for a single folder or for several items, so a single template is deleted without a
        /// prompt. Each node then has its data removed, is handed to the recycle bin and is
        /// detached from the tree.
        /// </summary>
        private void DeleteSelectedNodes()
        {
            if (selectedNodes.Count == 0)
                return;

            // The loop runs over a copy, so changes to selectedNodes during removal do not affect
            // it. The list is emptied up front, which also happens when the delete is refused or
            // cancelled.
            var nodesToRemove = selectedNodes.ToList();
            selectedNodes.Clear();

            if (nodesToRemove.Any(node => IsNodeInRemoteData(node)))
            {
                MessageBox.Show(LanguageManager.GetString("RemoteDataDeleteError"), LanguageManager.GetString("OperationNotAllowed"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            bool confirmDeletion = true;

            if (nodesToRemove.Count == 1 && nodesToRemove[0].Tag is Folder singleFolder)
            {
                confirmDeletion = MessageBox.Show(string.Format(LanguageManager.GetString("ConfirmDeleteFolderMessage"), singleFolder.Name), LanguageManager.GetString("ConfirmDeleteTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            }
            else if (nodesToRemove.Count > 1)
            {
                confirmDeletion = MessageBox.Show(string.Format(LanguageManager.GetString("ConfirmDeleteItemsMessage"), nodesToRemove.Count), LanguageManager.GetString("ConfirmDeleteTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes;
            }

            if (!confirmDeletion)
            {
                return;
            }

            foreach (var selectedNode in nodesToRemove)
            {
                var folderToRemove = selectedNode.Tag as Folder;
                if (folderToRemove != null)
                {
                    RemoveFolder(folderToRemove);
                }
                else
                {
                    var templateToRemove = selectedNode.Tag as Template;
                    if (templateToRemove != null)
                    {
                        RemoveTemplate(templateToRemove);
                    }
                }

                // The recycle bin receives the node's Text and Tag before the node is detached
                // from the tree.
                mainForm.AddToRecycleBin(selectedNode.Text, selectedNode.Tag);
                selectedNode.Remove();
            }

            dataManager.SaveData();
            mainForm.UpdateTemplateEditingState();
        }
        /// <summary>
        /// Walks up the Parent chain from the node itself. A null node returns false, so creation
        /// with no selection is allowed. A node named RemoteData at any depth makes its whole
        /// subtree count.
        /// </summary>
        private bool IsNodeInRemoteData(TreeNode node)
        {
            while (node != null)
            {
                if (node.Text == "RemoteData")
                {
                    return true;
                }
                node = node.Parent;
            }
            return false;
        }
        /// <summary>
        /// Depth-first: subfolders are removed before the folder's own templates, and each template
        /// frees its hotkey. The folder itself leaves Data.Folders last.
        /// </summary>
        private void RemoveFolder(Folder folderToRemove)
        {
            foreach (var subFolder in folderToRemove.SubFolders)
            {
                RemoveFolder(subFolder);
            }

            foreach (var template in folderToRemove.Templates)
            {
                RemoveTemplate(template);
            }

            dataManager.Data.Folders.Remove(folderToRemove);
        }
        private void RemoveTemplate(Template templateToRemove)
        {
            // Templates without a hotkey have no entry in the map to remove.
            if (templateToRemove.Hotkey != Keys.None)
            {
                hotkeys.Remove(templateToRemove.Hotkey);
            }

            dataManager.Data.Templates.Remove(templateToRemove);
        }
        private void CreateLocalCopyMenuItem_Click(object sender, EventArgs e)
        {
            // The handler repeats the RemoteData test, so outside RemoteData a click does nothing.
            if (treeView.SelectedNode?.Tag is Folder remoteFolder && IsNodeInRemoteData(treeView.SelectedNode))
            {
                CreateLocalCopy(remoteFolder);
            }
            else if (treeView.SelectedNode?.Tag is Template remoteTemplate && IsNodeInRemoteData(treeView.SelectedNode))
            {
                CreateLocalCopy(remoteTemplate);
            }
        }
        private void CreateCopyMenuItem_Click(object sender, EventArgs e)
        {
            // Folders are checked before templates. A node whose Tag is neither is ignored.
            if (treeView.SelectedNode?.Tag is Folder folder)
            {
                CreateCopy(folder);
            }
            else if (treeView.SelectedNode?.Tag is Template template)
            {
                CreateCopy(template);
            }
        }
        /// <summary>
        /// The local copy keeps the remote name, gets fresh Folder and Template objects with
        /// attachments copied out of RemoteAttaches, and is appended at the tree root.
        /// </summary>
        private void CreateLocalCopy(Folder remoteFolder)
        {
            Folder localFolder = new Folder
            {
                Name = remoteFolder.Name,
                SubFolders = new List<Folder>(),
                Templates = new List<Template>()
            };

            // Contents are filled in before saving, so the saved data already holds the whole
            // subtree.
            CopyFolderContents(remoteFolder, localFolder, true);
            dataManager.Data.Folders.Add(localFolder);
            dataManager.SaveData();
            AddFolderToTreeView(localFolder, treeView.Nodes);
        }
        private void CreateLocalCopy(Template remoteTemplate)
        {
            // Hotkey is reset so the copy takes no key away from the source in the
            // one-template-per-key map.
            Template localTemplate = new Template
            {
                Name = remoteTemplate.Name,
                Content = remoteTemplate.Content,
                RtfContent = remoteTemplate.RtfContent,
                AttachedFiles = CopyAttachments(remoteTemplate.AttachedFiles, true),
                Hotkey = Keys.None
            };

            dataManager.Data.Templates.Add(localTemplate);
            dataManager.SaveData();

            TreeNode localTemplateNode = new TreeNode(localTemplate.Name)
            {
                Tag = localTemplate,
                ImageIndex = 1,
                SelectedImageIndex = 1
            };

            treeView.Nodes.Add(localTemplateNode);
        }
        /// <summary>
        /// Adds the localized copy suffix to the name and places the copy at the root. Its
        /// attachments stay shared with the source, because fromRemote is false.
        /// </summary>
        private void CreateCopy(Folder folder)
        {
            Folder copiedFolder = new Folder
            {
                Name = folder.Name + LanguageManager.GetString("CopySuffix"),
                SubFolders = new List<Folder>(),
                Templates = new List<Template>()
            };

            CopyFolderContents(folder, copiedFolder, false);
            dataManager.Data.Folders.Add(copiedFolder);
            dataManager.SaveData();
            AddFolderToTreeView(copiedFolder, treeView.Nodes);
        }

        private void CreateCopy(Template template)
        {
            Template copiedTemplate = new Template
            {
                Name = template.Name + LanguageManager.GetString("CopySuffix"),
                Content = template.Content,
                RtfContent = template.RtfContent,
                AttachedFiles = CopyAttachments(template.AttachedFiles, false),
                Hotkey = Keys.None
            };

            dataManager.Data.Templates.Add(copiedTemplate);
            dataManager.SaveData();

            TreeNode copiedTemplateNode = new TreeNode(copiedTemplate.Name)
            {
                Tag = copiedTemplate,
                ImageIndex = 1,
                SelectedImageIndex = 1
            };

            treeView.Nodes.Add(copiedTemplateNode);
        }
        /// <summary>
        /// A remote template's files are copied from RemoteAttaches; a local template's files already
        /// lie in Attaches and are shared with the copy. Missing files are skipped silently, so the
        /// result can have fewer entries than the input.
        /// </summary>
        private List<string> CopyAttachments(List<string> attachedFiles, bool fromRemote)
        {
            List<string> copiedAttachments = new List<string>();
            // Both paths sit under the application's startup folder. The local folder is created
            // even when nothing will be copied into it.
            string remoteAttachesPath = Path.Combine(Application.StartupPath, "RemoteAttaches");
            string localAttachesPath = Path.Combine(Application.StartupPath, "Attaches");

            if (!Directory.Exists(localAttachesPath))
            {
                Directory.CreateDirectory(localAttachesPath);
            }

            foreach (var attachedFile in attachedFiles)
            {
                // Trace for the entry "sub/a.txt": the source is RemoteAttaches/sub/a.txt, the
                // destination is Attaches/a.txt, and the returned list gets "a.txt". Two entries
                // with the same file name therefore land on one destination file.
                string fileName = Path.GetFileName(attachedFile);
                string destinationPath = Path.Combine(localAttachesPath, fileName);
                string sourcePath = Path.Combine(remoteAttachesPath, attachedFile);

                if (fromRemote && File.Exists(sourcePath))
                {
                    // Overwrite is on, so an existing local file with that name is replaced.
                    File.Copy(sourcePath, destinationPath, true);
                    copiedAttachments.Add(fileName);
                }
                else if (!fromRemote && File.Exists(Path.Combine(localAttachesPath, attachedFile)))
                {
                    copiedAttachments.Add(attachedFile);
                }
            }

            return copiedAttachments;
        }

        /// <summary>
        /// Rebuilds the source tree as new Folder and Template objects, subfolders before
        /// templates, with hotkeys cleared and attachments handled by fromRemote. Only the top
        /// folder is added to Data.Folders, by its callers.
        /// </summary>
        private void CopyFolderContents(Folder sourceFolder, Folder localFolder, bool fromRemote)
        {
            foreach (var subFolder in sourceFolder.SubFolders)
            {
                Folder localSubFolder = new Folder
                {
                    Name = subFolder.Name,
                    SubFolders = new List<Folder>(),
                    Templates = new List<Template>()
                };

                localFolder.SubFolders.Add(localSubFolder);
                CopyFolderContents(subFolder, localSubFolder, fromRemote);
            }

            foreach (var template in sourceFolder.Templates)
            {
                Template localTemplate = new Template
                {
                    Name = template.Name,
                    Content = template.Content,
                    RtfContent = template.RtfContent,
                    AttachedFiles = CopyAttachments(template.AttachedFiles, fromRemote),
                    Hotkey = Keys.None
                };

                localFolder.Templates.Add(localTemplate);
            }
        }

        /// <summary>
        /// Recreates a folder's subtree as nodes: image 0 for folders, 1 for templates, subfolders
        /// first, the same order CopyFolderContents builds.
        /// </summary>
        private void AddFolderToTreeView(Folder folder, TreeNodeCollection nodes)
        {
            TreeNode folderNode = new TreeNode(folder.Name)
            {
                Tag = folder,
                ImageIndex = 0,
                SelectedImageIndex = 0
            };

            nodes.Add(folderNode);

            foreach (var subFolder in folder.SubFolders)
            {
                AddFolderToTreeView(subFolder, folderNode.Nodes);
            }

            foreach (var template in folder.Templates)
            {
                TreeNode templateNode = new TreeNode(template.Name)
                {
                    Tag = template,
                    ImageIndex = 1,
                    SelectedImageIndex = 1
                };

                folderNode.Nodes.Add(templateNode);
            }
        }
    }
}
