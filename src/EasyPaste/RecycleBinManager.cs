/*
 * Keeps deleted tree items in an in-memory list and puts restored folders and templates back at
 * the tree root and into DataManager's lists. The trash button's enabled state and image follow
 * whether the list is empty. Restoring neither saves data nor removes the item from the list;
 * those are separate calls.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace EasyPaste
{
    public class RecycleBinManager
    {
        private TreeView treeView;
        private DataManager dataManager;
        private Button trashButton;
        /// <summary>
        /// Held only in memory in this list, in the order items were deleted.
        /// </summary>
        private List<RecycleBinItem> recycleBinItems = new List<RecycleBinItem>();

        public RecycleBinManager(Form1 mainForm, TreeView treeView, DataManager dataManager, Button trashButton)
        {
            this.treeView = treeView;
            this.dataManager = dataManager;
            this.trashButton = trashButton;

            UpdateTrashButtonState();
        }

        public void AddToRecycleBin(string name, object tag)
        {
            recycleBinItems.Add(new RecycleBinItem
            {
                Name = name,
                Tag = tag
            });

            UpdateTrashButtonState();
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers that change it directly must call
        /// UpdateTrashButtonState themselves.
        /// </summary>
        public List<RecycleBinItem> GetRecycleBinItems()
        {
            return recycleBinItems;
        }

        public void RemoveFromRecycleBin(RecycleBinItem item)
        {
            recycleBinItems.Remove(item);
            UpdateTrashButtonState();
        }

        /// <summary>
        /// Appends to the root regardless of where the template used to sit. It does not touch the
        /// hotkeys map.
        /// </summary>
        public void RestoreTemplate(Template template)
        {
            TreeNode restoredNode = new TreeNode(template.Name)
            {
                Tag = template,
                ImageIndex = 1,
                SelectedImageIndex = 1
            };

            treeView.Nodes.Add(restoredNode);
            dataManager.Data.Templates.Add(template);
        }

        /// <summary>
        /// Re-adds the folder, and recursively every subfolder, to Data.Folders, and their
        /// templates to Data.Templates, mirroring ContextMenuHandler.RemoveFolder.
        /// </summary>
        public void RestoreFolder(Folder folder)
        {
            TreeNode restoredNode = new TreeNode(folder.Name)
            {
                Tag = folder,
                ImageIndex = 0,
                SelectedImageIndex = 0
            };

            treeView.Nodes.Add(restoredNode);
            dataManager.Data.Folders.Add(folder);
            RestoreFolderContents(folder, restoredNode);
        }

        private void RestoreFolderContents(Folder subFolder, TreeNode parentNode)
        {
            foreach (var subSubFolder in subFolder.SubFolders)
            {
                TreeNode restoredNode = new TreeNode(subSubFolder.Name)
                {
                    Tag = subSubFolder,
                    ImageIndex = 0,
                    SelectedImageIndex = 0
                };
                parentNode.Nodes.Add(restoredNode);
                dataManager.Data.Folders.Add(subSubFolder);
                RestoreFolderContents(subSubFolder, restoredNode);
            }

            foreach (var template in subFolder.Templates)
            {
                TreeNode restoredNode = new TreeNode(template.Name)
                {
                    Tag = template,
                    ImageIndex = 1,
                    SelectedImageIndex = 1
                };
                parentNode.Nodes.Add(restoredNode);
                dataManager.Data.Templates.Add(template);
            }
        }

        /// <summary>
        /// Disabled with the empty image when there are no items, enabled with the full image
        /// otherwise.
        /// </summary>
        public void UpdateTrashButtonState()
        {
            if (recycleBinItems.Count == 0)
            {
                trashButton.Enabled = false;
                trashButton.Image = Properties.Resources.trash;
            }
            else
            {
                trashButton.Enabled = true;
                trashButton.Image = Properties.Resources.trash_full;
            }
        }
    }
    /// <summary>
    /// Tag holds what the deleted tree node carried, a Folder or a Template, and Name holds its
    /// text.
    /// </summary>
    public class RecycleBinItem
    {
        public string Name { get; set; }
        public object Tag { get; set; }
    }
}
