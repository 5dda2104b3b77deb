/*
 * Lists the recycle bin contents as a grid of bordered panels, each with an icon, the item name
 * and a restore button, and rebuilds the whole grid from RecycleBinManager after every restore.
 * When the bin is empty, the rebuild closes the form instead of drawing anything. Hovering over a
 * folder's panel opens a borderless popup with a tree of that folder's subfolders and templates,
 * and the popup closes when the mouse leaves the panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using EasyPaste.Properties;
using System.Collections.Generic;

namespace EasyPaste
{
    public class Form7 : Form
    {
        /// <summary>
        /// Supplied by the caller; both the list of items and the restore operations go through it,
        /// and it must be set before the first rebuild reads it.
        /// </summary>
        private RecycleBinManager recycleBinManager;
        private System.ComponentModel.IContainer components;

        public Form7(RecycleBinManager recycleBinManager)
        {
            InitializeComponent();
            ApplyLanguage();
            this.recycleBinManager = recycleBinManager;
            // Builds the first grid; if the bin is already empty, this calls Close while the
            // constructor is still running.
            UpdateRecycleBinUI();
        }

        private void ApplyLanguage()
        {
            this.Text = LanguageManager.GetString("RecycleBinFormTitle");
        }

        /// <summary>
        /// Rebuilds every control from scratch. Controls.Clear drops all existing panels, and the
        /// items are then laid out left to right, 200 px wide with 10 px gaps, wrapping to a new
        /// row 78 px lower.
        /// </summary>
        private void UpdateRecycleBinUI()
        {
            this.Controls.Clear();
            int xOffset = 5;
            int yOffset = 5;
            int itemWidth = 200;
            int itemHeight = 68;

            List<RecycleBinItem> items = recycleBinManager.GetRecycleBinItems();

            // With nothing to show, the form closes and no controls are added.
            if (items.Count == 0)
            {
                Close();
                return;
            }

            foreach (var item in items)
            {
                Panel itemPanel = new Panel
                {
                    BorderStyle = BorderStyle.FixedSingle,
                    Location = new Point(xOffset, yOffset),
                    Size = new Size(itemWidth, itemHeight)
                };

                PictureBox pictureBox = new PictureBox
                {
                    Image = item.Tag is Template ? Resources.template : Resources.folder,
                    Location = new Point(5, 5),
                    Size = new Size(32, 32),
                    SizeMode = PictureBoxSizeMode.StretchImage
                };

                Label label = new Label
                {
                    Text = item.Name,
                    Location = new Point(45, 5),
                    AutoSize = true,
                    MaximumSize = new Size(140, 0)
                };

                Button restoreButton = new Button
                {
                    Text = LanguageManager.GetString("RestoreButtonText"),
                    Location = new Point(5, 40),
                    Size = new Size(190, 25),
                    Tag = item
                };
                restoreButton.Click += RestoreButton_Click;

                itemPanel.Controls.Add(pictureBox);
                itemPanel.Controls.Add(label);
                itemPanel.Controls.Add(restoreButton);

                // Only folder entries get the hover popup, because only they have contents to
                // show.
                if (item.Tag is Folder folder)
                {
                    itemPanel.MouseEnter += (sender, e) =>
                    {
                        TreeView tooltipTreeView = new TreeView
                        {
                            BorderStyle = BorderStyle.None,
                            Size = new Size(200, 200),
                            Scrollable = true,
                        };
                        tooltipTreeView.Nodes.Add(CreateFolderNode(folder));
                        tooltipTreeView.ExpandAll();

                        Form tooltipForm = new Form
                        {
                            FormBorderStyle = FormBorderStyle.None,
                            StartPosition = FormStartPosition.Manual,
                            Location = itemPanel.PointToScreen(new Point(itemPanel.Width, 0)),
                            Size = new Size(200, 200),
                            AutoSize = true,
                        };
                        tooltipForm.Controls.Add(tooltipTreeView);

                        // Each enter adds a MouseLeave handler that closes only the popup it was
                        // created with, then removes itself.
                        EventHandler closePopup = null;
                        closePopup = (leaveSender, leaveE) => 
                        { 
                            tooltipForm.Close(); 
                            itemPanel.MouseLeave -= closePopup;
                        };
                        itemPanel.MouseLeave += closePopup;

                        // Shown non-modally, so the recycle bin form stays usable while the popup
                        // is open.
                        tooltipForm.Show();
                    };
                }

                this.Controls.Add(itemPanel);

                xOffset += itemPanel.Width + 10;
                // After the first item, xOffset is 215, and the row wraps once that exceeds Width
                // − 210. Any form narrower than 425 px therefore puts one item per row, which is
                // the case at the 214 px client width set in InitializeComponent.
                if (xOffset > this.Width - itemPanel.Width - 10)
                {
                    xOffset = 5;
                    yOffset += itemHeight + 10;
                }
            }

            // Lets panels that fall outside the client area be reached by scrolling.
            this.AutoScroll = true;
            this.HorizontalScroll.Enabled = true;
            this.HorizontalScroll.Visible = true;
        }

        /// <summary>
        /// Restores a template or a folder through the manager, then removes the entry from the
        /// bin. An entry whose tag is neither a Template nor a Folder is still removed, without
        /// being restored.
        /// </summary>
        private void RestoreButton_Click(object sender, EventArgs e)
        {
            if (sender is Button button && button.Tag is RecycleBinItem item)
            {
                if (item.Tag is Template template)
                {
                    recycleBinManager.RestoreTemplate(template);
                }
                else if (item.Tag is Folder folder)
                {
                    recycleBinManager.RestoreFolder(folder);
                }
                recycleBinManager.RemoveFromRecycleBin(item);
                this.Controls.Remove(button.Parent);
                // The rebuild re-reads the bin, so restoring the last item makes the form close
                // itself.
                UpdateRecycleBinUI();
            }
        }

        /// <summary>
        /// Builds the popup tree recursively, so the recursion depth equals the folder nesting
        /// depth. Subfolders come before templates, and folders use image index 0 while templates
        /// use image index 1.
        /// </summary>
        private TreeNode CreateFolderNode(Folder folder)
        {
            var node = new TreeNode(folder.Name)
            {
                ImageIndex = 0,
                SelectedImageIndex = 0
            };

            foreach (var subFolder in folder.SubFolders)
            {
                node.Nodes.Add(CreateFolderNode(subFolder));
            }

            foreach (var template in folder.Templates)
            {
                node.Nodes.Add(new TreeNode(template.Name)
                {
                    ImageIndex = 1,
                    SelectedImageIndex = 1
                });
            }

            return node;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets a white, fixed-border form centered on its parent; ApplyLanguage later replaces the
        /// designer title.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form7));
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BackColor = Color.White;
            this.ClientSize = new Size(214, 411);
            this.Font = new Font("Segoe UI", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Form7";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Корзина";
            this.ResumeLayout(false);
        }
    }
}
