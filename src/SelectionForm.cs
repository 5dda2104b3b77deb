/*
 * Modal dialog that shows Data as a tree of checkboxes and, on the create button, collects the
 * checked nodes into SelectedItems. Nodes appear in list order, not by Index, and checking a
 * folder does not check its children, so each box is read on its own.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EasyPaste;

public class SelectionForm : Form
{
    private TreeView treeView;
    private Button okButton;
    private Button cancelButton;
    private Data data;

    public List<TreeNode> SelectedItems { get; private set; } = new List<TreeNode>();

    public SelectionForm(Data data)
    {
        this.data = data;
        InitializeComponent();
        PopulateTreeView();
    }

    private void InitializeComponent()
    {
        this.treeView = new TreeView();
        this.okButton = new Button();
        this.cancelButton = new Button();

        var layoutPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2
        };
        layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        layoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));

        this.treeView.Dock = DockStyle.Fill;
        this.treeView.CheckBoxes = true;

        this.okButton.Text = LanguageManager.GetString("CreateButton");
        this.okButton.Dock = DockStyle.Fill;
        this.okButton.Click += OkButton_Click;

        this.cancelButton.Text = LanguageManager.GetString("CancelButton");
        this.cancelButton.Dock = DockStyle.Fill;
        this.cancelButton.Click += (sender, e) => { this.DialogResult = DialogResult.Cancel; };

        layoutPanel.Controls.Add(this.treeView, 0, 0);
        layoutPanel.SetColumnSpan(this.treeView, 2);
        layoutPanel.Controls.Add(this.okButton, 0, 1);
        layoutPanel.Controls.Add(this.cancelButton, 1, 1);

        this.Controls.Add(layoutPanel);

        this.Text = LanguageManager.GetString("SelectionForm");
        Size = new Size(400, 450);
        Icon = IconFromImage(EasyPaste.Properties.Resources.Clipboard);
        // Itt módosítjuk, hogy a form középre nyíljon a szülő formhoz képest
        StartPosition = FormStartPosition.CenterParent;
    }

    private Icon IconFromImage(Image img)
    {
        return Icon.FromHandle(new Bitmap(img).GetHicon());
    }

    private void PopulateTreeView()
    {
        foreach (var folder in data.Folders)
        {
            treeView.Nodes.Add(CreateTreeNode(folder));
        }

        foreach (var template in data.Templates)
        {
            // Tags keep the original Folder and Template objects, which the caller reads back from
            // the returned nodes.
            treeView.Nodes.Add(new TreeNode(template.Name) { Tag = template });
        }
    }

    private TreeNode CreateTreeNode(Folder folder)
    {
        var node = new TreeNode(folder.Name) { Tag = folder };

        foreach (var subFolder in folder.SubFolders)
        {
            node.Nodes.Add(CreateTreeNode(subFolder));
        }

        foreach (var template in folder.Templates)
        {
            node.Nodes.Add(new TreeNode(template.Name) { Tag = template });
        }

        return node;
    }

    private void OkButton_Click(object sender, EventArgs e)
    {
        // Gyűjtsd össze az összes bejelölt elemet az egész TreeView-ból
        CollectCheckedNodes(treeView.Nodes);
        this.DialogResult = DialogResult.OK;
    }

    /// <summary>
    /// Preorder: a parent comes before its children, and children of unchecked nodes are still
    /// visited.
    /// </summary>
    private void CollectCheckedNodes(TreeNodeCollection nodes)
    {
        foreach (TreeNode node in nodes)
        {
            if (node.Checked)
            {
                // The list is not cleared first, so every collection adds to what is already
                // there.
                SelectedItems.Add(node);
            }

            if (node.Nodes.Count > 0)
            {
                CollectCheckedNodes(node.Nodes);
            }
        }
    }
}
