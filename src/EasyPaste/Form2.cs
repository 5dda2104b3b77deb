/*
 * Shows a borderless, always-on-top quick-access window holding a copy of the main form's template
 * tree, from which templates are sent into another application. CopyTreeView fills treeView2 with
 * clones whose Tags still point at the main form's Template and Folder objects. The search box
 * highlights nodes whose text or content matches. Double-clicking a template pastes its RTF or
 * plain content, then any attached files, into the previously active window, and dragging carries
 * its text out. Dropping a node rearranges only this copy.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EasyPaste
{
    public class Form2 : Form
    {
        /// <summary>
        /// Supplies lastActiveWindow and the thread used by the delayed paste callbacks; when it is
        /// null, double-click does nothing.
        /// </summary>
        private Form1 mainForm;
    private const int WM_NCLBUTTONDOWN = 0x00A1;
    private const int HT_CAPTION = 0x2;

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

    /// <summary>
    /// ApplyLanguage touches only label1, so it can run before mainForm is stored.
    /// </summary>
    public Form2(Form1 form1)
        {
            InitializeComponent();
            ApplyLanguage();
            mainForm = form1;
            InitializeTreeViewEvents();
            treeView2.DoubleClick += TreeView2_DoubleClick;
            FormMover.Attach(this, this);
            FormMover.Attach(this, label1);
            FormMover.Attach(this, panel1);
            TextBoxHelper.SetPlaceholderText(textBoxSearch2, LanguageManager.GetString("Search"));
            TopMost = true;
        }
        
        private void ApplyLanguage()
        {
            label1.Text = LanguageManager.GetString("QuickAccess");
        }

        /// <summary>
        /// Without AllowDrop, DragEnter, DragOver and DragDrop never fire.
        /// </summary>
        private void InitializeTreeViewEvents()
        {
            treeView2.AllowDrop = true;
            treeView2.ItemDrag += treeView2_ItemDrag;
            treeView2.DragEnter += treeView2_DragEnter;
            treeView2.DragDrop += treeView2_DragDrop;
            treeView2.DragOver += treeView2_DragOver;
            treeView2.NodeMouseHover += TreeView2_NodeMouseHover;
        }

        /// <summary>
        /// Show comes first so that a hidden window is visible before it is raised and focused.
        /// </summary>
        public void BringToFrontAndActivate()
        {
            Show();
            this.BringToFront();
            this.Activate();
        }
        
        /// <summary>
        /// A template with a hotkey shows as "[hotkey] Name", e.g. Name "Greeting" with Keys.D1
        /// gives "[Ctrl+1] Greeting". Text already starting with that bracket is kept, so
        /// re-cloning a formatted node adds no second prefix.
        /// </summary>
        private string GetNodeText(TreeNode node)
        {
            if (node.Tag is Template tpl && tpl.Hotkey != Keys.None)
            {
                string hotkeyText = "[" + FormatHotkey(tpl.Hotkey) + "]";
                if (!node.Text.StartsWith(hotkeyText))
                    return hotkeyText + " " + tpl.Name;
            }
            return node.Text;
        }

        /// <summary>
        /// Rebuilds the tree on each call and shares the original ImageList, so the image indexes
        /// copied onto the clones stay valid.
        /// </summary>
        public void CopyTreeView(TreeView originalTreeView)
        {
            treeView2.Nodes.Clear();
            treeView2.ImageList = originalTreeView.ImageList;
            foreach (TreeNode node in originalTreeView.Nodes)
            {
                treeView2.Nodes.Add(CloneNodeWithFormattedText(node));
            }
            treeView2.ExpandAll();
        }

        /// <summary>
        /// Recursive deep copy of the nodes, but each Tag is the same object reference, so a
        /// Template changed through either tree changes in both.
        /// </summary>
        private TreeNode CloneNodeWithFormattedText(TreeNode originalNode)
        {
            var newNode = new TreeNode(GetNodeText(originalNode))
            {
                Tag = originalNode.Tag,
                ImageIndex = originalNode.ImageIndex,
                SelectedImageIndex = originalNode.SelectedImageIndex
            };

            foreach (TreeNode child in originalNode.Nodes)
            {
                newNode.Nodes.Add(CloneNodeWithFormattedText(child));
            }
            return newNode;
        }

        private void TextBoxSearch2_TextChanged(object sender, EventArgs e)
        {
            PerformSearch(textBoxSearch2.Text);
        }
        
        /// <summary>
        /// Hovering a node without a Template tag, or empty space, clears the tooltip.
        /// </summary>
        private void TreeView2_NodeMouseHover(object sender, TreeNodeMouseHoverEventArgs e)
        {
            if (e.Node?.Tag is Template template)
            {
                string fullText = template.Content ?? "No content";
                string hotkeyInfo = template.Hotkey != Keys.None ? "HotKey: " + FormatHotkey(template.Hotkey) : "HotKey: None";
                string attachesInfo = (template.AttachedFiles.Count > 0 ? "Attaches: " + string.Join(", ", template.AttachedFiles) : "Attaches: None");

                string tooltipText = fullText + "\n\n" + hotkeyInfo + "\n" + attachesInfo;
                toolTip1.SetToolTip(treeView2, tooltipText);
            }
            else
            {
                toolTip1.SetToolTip(treeView2, null);
            }
        }

        private void TreeView2_DoubleClick(object sender, EventArgs e)
        {
            if (treeView2.SelectedNode?.Tag is Template template && mainForm != null)
            {
                TreeNode selectedNode = treeView2.SelectedNode;
                // Falls back to the current foreground window when the main form has recorded
                // none.
                IntPtr lastActiveWindow = mainForm.lastActiveWindow != IntPtr.Zero ? mainForm.lastActiveWindow : WinAPI.GetForegroundWindow();
                WinAPI.SetForegroundWindow(lastActiveWindow);
                
                // RTF wins when present so formatting survives, and plain Unicode text is used
                // otherwise.
                if (!string.IsNullOrEmpty(template.RtfContent)) {
                    WinAPI.ClearClipboard();
                    WinAPI.SetClipboardText(template.RtfContent, TextDataFormat.Rtf);
                } else {
                    WinAPI.ClearClipboard();
                    WinAPI.SetClipboardText(template.Content, TextDataFormat.UnicodeText);
                }
                
                // The 200 ms wait lets the target come to the foreground before pasting. The
                // pool-thread callback marshals through mainForm because this form is closed at
                // the end of the handler.
                Task.Delay(200).ContinueWith(_ =>
                {
                    mainForm.Invoke(new Action(() => {
                        WinAPI.PasteClipboardToWindow(lastActiveWindow);
                    }));
                });
                
                // Attachments follow at 800 ms, after the text paste, by replacing the clipboard
                // with a file drop list. Paths resolve under Attaches, or RemoteAttaches below a
                // RemoteData node, relative to the current directory.
                if (template.AttachedFiles.Count > 0)
                {
                    Task.Delay(800).ContinueWith(_ =>
                    {
                        mainForm.Invoke(new Action(() =>
                        {
                            string basePath = IsRemoteTemplate(selectedNode) ? "RemoteAttaches" : "Attaches";
                            string[] fullPaths = template.AttachedFiles
                                .Select(file => Path.GetFullPath(Path.Combine(basePath, file)))
                                .ToArray();

                            var fileCollection = new StringCollection();
                            fileCollection.AddRange(fullPaths);
                            Clipboard.SetFileDropList(fileCollection);
                            
                            WinAPI.PasteClipboardToWindow(lastActiveWindow);
                        }));
                    });
                }
                Close(); 
            }
        }

        /// <summary>
        /// D0 to D9 display as Ctrl plus the digit, and any other key uses its enum name, e.g.
        /// Keys.F5 gives "F5".
        /// </summary>
        private string FormatHotkey(Keys key)
        {
            switch (key)
            {
                case Keys.D1: return "Ctrl+1";
                case Keys.D2: return "Ctrl+2";
                case Keys.D3: return "Ctrl+3";
                case Keys.D4: return "Ctrl+4";
                case Keys.D5: return "Ctrl+5";
                case Keys.D6: return "Ctrl+6";
                case Keys.D7: return "Ctrl+7";
                case Keys.D8: return "Ctrl+8";
                case Keys.D9: return "Ctrl+9";
                case Keys.D0: return "Ctrl+0";
                default: return key.ToString();
            }
        }

        /// <summary>
        /// Highlighting is reset first, so a changed or cleared query leaves no stale yellow nodes.
        /// Blank input stops after the reset, and lowering both sides makes the match
        /// case-insensitive.
        /// </summary>
        private void PerformSearch(string searchText)
        {
            ResetHighlighting();
            if (string.IsNullOrWhiteSpace(searchText)) return;

            searchText = searchText.ToLower();
            foreach (TreeNode rootNode in treeView2.Nodes)
            {
                SearchNode(rootNode, searchText);
            }
        }

        /// <summary>
        /// Checks node text, then Content, then non-empty RtfContent. Children are searched even
        /// under a match, so hits inside a matching folder are marked too.
        /// </summary>
        private void SearchNode(TreeNode node, string searchText)
        {
            if (node.Text.ToLower().Contains(searchText))
            {
                node.BackColor = Color.Yellow;
                node.ForeColor = Color.Black;
            }
            else if (node.Tag is Template template && 
                     (template.Content?.ToLower().Contains(searchText) == true || 
                      (!string.IsNullOrEmpty(template.RtfContent) && template.RtfContent.ToLower().Contains(searchText))))
            {
                node.BackColor = Color.Yellow;
                node.ForeColor = Color.Black;
            }
            
            foreach (TreeNode childNode in node.Nodes)
            {
                SearchNode(childNode, searchText);
            }
        }

        private void ResetHighlighting()
        {
            foreach (TreeNode node in treeView2.Nodes)
            {
                ResetNodeHighlighting(node);
            }
        }
        
        private void ResetNodeHighlighting(TreeNode node)
        {
            node.BackColor = Color.White;
            node.ForeColor = Color.Black;
            foreach (TreeNode childNode in node.Nodes)
            {
                ResetNodeHighlighting(childNode);
            }
        }

        /// <summary>
        /// The payload carries plain text, RTF when present, and the node under the TreeNode type
        /// name, so outside targets take text while this tree still recognises a node.
        /// </summary>
        private void treeView2_ItemDrag(object sender, ItemDragEventArgs e)
        {
            TreeNode draggedNode = (TreeNode)e.Item;
            if (draggedNode.Tag is Template template)
            {
                DataObject dataObj = new DataObject();
                if (!string.IsNullOrEmpty(template.Content))
                    dataObj.SetText(template.Content);
                if (!string.IsNullOrEmpty(template.RtfContent))
                    dataObj.SetData(DataFormats.Rtf, template.RtfContent);
                dataObj.SetData(typeof(TreeNode).ToString(), draggedNode);
                
                // DoDragDrop blocks until the drop finishes, so the code below runs after the text
                // has landed.
                DoDragDrop(dataObj, DragDropEffects.Move | DragDropEffects.Copy);
                
                // After 500 ms the files go onto the clipboard and are pasted, with a synthesized
                // Ctrl+V, into whichever window is then in the foreground.
                if (template.AttachedFiles.Count > 0)
                {
                    Task.Delay(500).ContinueWith(_ =>
                    {
                        this.Invoke(new Action(() =>
                        {
                            IntPtr foregroundWindow = WinAPI.GetForegroundWindow();
                            string basePath = IsRemoteTemplate(draggedNode) ? "RemoteAttaches" : "Attaches";
                            string[] fullPaths = template.AttachedFiles
                                .Select(file => Path.GetFullPath(Path.Combine(basePath, file)))
                                .ToArray();
                            
                            var fileCollection = new StringCollection();
                            fileCollection.AddRange(fullPaths);
                            Clipboard.SetFileDropList(fileCollection);
                            WinAPI.SetForegroundWindow(foregroundWindow);
                            
                            // End then Home move the caret before Ctrl+V pastes the files.
                            WinAPI.keybd_event((byte)Keys.End, 0, 0, UIntPtr.Zero);
                            WinAPI.keybd_event((byte)Keys.End, 0, WinAPI.KEYEVENTF_KEYUP, UIntPtr.Zero);
                            WinAPI.keybd_event((byte)Keys.Home, 0, 0, UIntPtr.Zero);
                            WinAPI.keybd_event((byte)Keys.Home, 0, WinAPI.KEYEVENTF_KEYUP, UIntPtr.Zero);
                            WinAPI.keybd_event((byte)Keys.ControlKey, 0, 0, UIntPtr.Zero);
                            WinAPI.keybd_event((byte)Keys.V, 0, 0, UIntPtr.Zero);
                            WinAPI.keybd_event((byte)Keys.V, 0, WinAPI.KEYEVENTF_KEYUP, UIntPtr.Zero);
                            WinAPI.keybd_event((byte)Keys.ControlKey, 0, WinAPI.KEYEVENTF_KEYUP, UIntPtr.Zero);
                            
                            Close();
                        }));
                    });
                }
                else
                {
                    Close();
                }
            }
            else
            {
                // Non-template nodes are dragged as the bare node with Move only, so no text is
                // offered to other targets.
                DoDragDrop(draggedNode, DragDropEffects.Move);
                Close();
            }
        }

        /// <summary>
        /// Accepts node and text data with whatever effect the source allows.
        /// </summary>
        private void treeView2_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode)) || e.Data.GetDataPresent(DataFormats.Text))
            {
                e.Effect = e.AllowedEffect;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// The dragged node is removed and a fresh clone inserted. Empty space appends it to the
        /// root, and a folder target appends it and expands. A folder dropped on a template goes in
        /// ahead of that template. A template dropped on a template joins the end of the target's
        /// parent folder, or the root.
        /// </summary>
        private void treeView2_DragDrop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode)))
            {
                Point targetPoint = ((TreeView)sender).PointToClient(new Point(e.X, e.Y));
                TreeNode targetNode = ((TreeView)sender).GetNodeAt(targetPoint);
                TreeNode draggedNode = (TreeNode)e.Data.GetData(typeof(TreeNode));

                // Dropping a node onto itself or into its own subtree does nothing.
                TreeNode ancestor = targetNode;
                while (ancestor != null && !draggedNode.Equals(ancestor)) ancestor = ancestor.Parent;
                // Null means the walk up from the target never met the dragged node, so the move
                // creates no cycle; otherwise nothing happens and the window stays open.
                if (ancestor == null)
                {
                    draggedNode.Remove();
                    if (targetNode == null)
                    {
                        treeView2.Nodes.Add(CloneNodeWithFormattedText(draggedNode));
                    }
                    else if (targetNode.Tag is Folder)
                    {
                        targetNode.Nodes.Add(CloneNodeWithFormattedText(draggedNode));
                        targetNode.Expand();
                    }
                    else if (targetNode.Tag is Template)
                    {
                        if (draggedNode.Tag is Folder)
                        {
                            TreeNode parentNode = targetNode.Parent;
                            if (parentNode == null)
                            {
                                // The index is read after Remove: siblings [F, T] with F dropped
                                // on T leave T at index 0, giving [F', T].
                                int index = treeView2.Nodes.IndexOf(targetNode);
                                treeView2.Nodes.Insert(index, CloneNodeWithFormattedText(draggedNode));
                            }
                            else
                            {
                                int index = parentNode.Nodes.IndexOf(targetNode);
                                parentNode.Nodes.Insert(index, CloneNodeWithFormattedText(draggedNode));
                            }
                        }
                        else if (draggedNode.Tag is Template)
                        {
                            TreeNode parentOfTarget = targetNode.Parent;
                            if (parentOfTarget != null && parentOfTarget.Tag is Folder)
                            {
                                parentOfTarget.Nodes.Add(CloneNodeWithFormattedText(draggedNode));
                                parentOfTarget.Expand();
                            }
                            else
                            {
                                treeView2.Nodes.Add(CloneNodeWithFormattedText(draggedNode));
                            }
                        }
                    }
                    
                    // A dropped template with attachments puts its files on the clipboard 500 ms
                    // later, and the window closes only then.
                    Template draggedTemplate = draggedNode.Tag as Template;
                    if (draggedTemplate != null && draggedTemplate.AttachedFiles.Count > 0)
                    {
                        Task.Delay(500).ContinueWith(_ =>
                        {
                            this.Invoke(new Action(() =>
                            {
                                string basePath = IsRemoteTemplate(draggedNode) ? "RemoteAttaches" : "Attaches";
                                string[] fullPaths = draggedTemplate.AttachedFiles
                                    .Select(file => Path.GetFullPath(Path.Combine(basePath, file)))
                                    .ToArray();
                                var fileCollection = new StringCollection();
                                fileCollection.AddRange(fullPaths);
                                Clipboard.SetFileDropList(fileCollection);
                                Close(); 
                            }));
                        });
                    }
                    else
                    {
                        Close(); 
                    }
                }
            }
        }

        /// <summary>
        /// Reports whether the node or any ancestor has the exact text "RemoteData"; e.g. a
        /// template under RemoteData &gt; Work returns true. Only templates get a hotkey prefix, so
        /// ancestor names compare unchanged.
        /// </summary>
        private bool IsRemoteTemplate(TreeNode node)
        {
            while (node != null)
            {
                if (node.Text == "RemoteData") return true;
                node = node.Parent;
            }
            return false;
        }

        /// <summary>
        /// Applies the DragEnter rule on every move, so the effect stays the same while crossing
        /// nodes.
        /// </summary>
        private void treeView2_DragOver(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(typeof(TreeNode)) || e.Data.GetDataPresent(DataFormats.Text))
            {
                e.Effect = e.AllowedEffect;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        private void button1_Click(object sender, EventArgs e)
        {
            Close();
        }
        
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }
        /// <summary>
        /// Lays out a silver header panel docked at the top, holding the title label and close
        /// button, with the search box below it. The tree is anchored on all sides, so it resizes
        /// with the form.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form2));
            textBoxSearch2 = new System.Windows.Forms.TextBox();
            treeView2 = new System.Windows.Forms.TreeView();
            toolTip1 = new System.Windows.Forms.ToolTip(components);
            button1 = new System.Windows.Forms.Button();
            label1 = new System.Windows.Forms.Label();
            panel1 = new System.Windows.Forms.Panel();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // textBoxSearch2
            // 
            textBoxSearch2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            textBoxSearch2.BackColor = System.Drawing.Color.White;
            textBoxSearch2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            textBoxSearch2.Font = new System.Drawing.Font("Segoe UI", 10F);
            textBoxSearch2.ForeColor = System.Drawing.Color.FromArgb(51, 51, 51);
            textBoxSearch2.Location = new System.Drawing.Point(12, 39);
            textBoxSearch2.Name = "textBoxSearch2";
            textBoxSearch2.Size = new System.Drawing.Size(303, 25);
            textBoxSearch2.TabIndex = 0;
            textBoxSearch2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            textBoxSearch2.TextChanged += TextBoxSearch2_TextChanged;
            // 
            // treeView2
            // 
            treeView2.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            treeView2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            treeView2.Font = new System.Drawing.Font("Segoe UI", 8.25F);
            treeView2.Location = new System.Drawing.Point(12, 70);
            treeView2.Name = "treeView2";
            treeView2.Size = new System.Drawing.Size(303, 496);
            treeView2.TabIndex = 1;
            treeView2.NodeMouseHover += TreeView2_NodeMouseHover;
            // 
            // button1
            // 
            button1.BackColor = System.Drawing.Color.Transparent;
            button1.Dock = System.Windows.Forms.DockStyle.Right;
            button1.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(221, 221, 221);
            button1.FlatAppearance.BorderSize = 0;
            button1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            button1.ForeColor = System.Drawing.Color.FromArgb(51, 51, 51);
            button1.Image = Properties.Resources.close;
            button1.Location = new System.Drawing.Point(294, 0);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(33, 33);
            button1.TabIndex = 2;
            button1.TextImageRelation = System.Windows.Forms.TextImageRelation.TextAboveImage;
            button1.UseVisualStyleBackColor = false;
            button1.Click += button1_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.BackColor = System.Drawing.Color.Transparent;
            label1.Dock = System.Windows.Forms.DockStyle.Left;
            label1.Font = new System.Drawing.Font("Segoe UI", 18F, System.Drawing.FontStyle.Bold);
            label1.ForeColor = System.Drawing.SystemColors.Highlight;
            label1.Image = Properties.Resources.Clipboard;
            label1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            label1.Location = new System.Drawing.Point(0, 0);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(190, 32);
            label1.TabIndex = 3;
            label1.Text = "    Quick Access";
            label1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // panel1
            // 
            panel1.BackColor = System.Drawing.Color.Silver;
            panel1.Controls.Add(label1);
            panel1.Controls.Add(button1);
            panel1.Dock = System.Windows.Forms.DockStyle.Top;
            panel1.Location = new System.Drawing.Point(0, 0);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(327, 33);
            panel1.TabIndex = 4;
            // 
            // Form2
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            BackColor = System.Drawing.Color.WhiteSmoke;
            ClientSize = new System.Drawing.Size(327, 578);
            Controls.Add(panel1);
            Controls.Add(treeView2);
            Controls.Add(textBoxSearch2);
            Font = new System.Drawing.Font("Segoe UI", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 204);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            Name = "Form2";
            Text = "Form2";
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Passed to the ToolTip constructor so that Dispose releases the tooltip with the form.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.TextBox textBoxSearch2;
        private System.Windows.Forms.TreeView treeView2;
        private System.Windows.Forms.Button button1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Panel panel1;
    }
}
