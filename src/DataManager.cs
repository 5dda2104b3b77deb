/*
 * Keeps the folder and template tree in Data.json, fills a TreeView from it and writes the tree
 * back. The constructor writes an empty file only when none exists; LoadData then reads the file,
 * builds the nodes and reapplies expansion. SaveTreeViewStructure treats the TreeView as the
 * source of truth: it rebuilds the Folders and Templates lists from the Folder and Template
 * objects in node Tags, so dragging nodes changes the nesting that is saved. Expansion is stored
 * per node FullPath and restored by matching that path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Windows.Forms;

public class DataManager
{
    /// <summary>
    /// A relative path, resolved against the process's current directory on each access.
    /// </summary>
    private const string DataFilePath = "Data.json";
    public Data Data { get; private set; }

    public DataManager()
    {
        CheckAndCreateDataFile();
    }
    private void CheckAndCreateDataFile()
    {
        // When the file already exists, Data is not set here and stays null until LoadData runs.
        if (!File.Exists(DataFilePath))
        {
            Data = new Data
            {
                Folders = new List<Folder>(),
                Templates = new List<Template>(),
                NodeStates = new List<NodeState>()
            };
            SaveData();
        }
    }
    public void LoadData(TreeView treeView)
    {
        if (File.Exists(DataFilePath))
        {
            string jsonContent = File.ReadAllText(DataFilePath);
            // Replaces Data as a whole; Folders and Templates have no initializer, so they stay
            // null if the JSON lacks them.
            Data = JsonConvert.DeserializeObject<Data>(jsonContent);
            PopulateTreeView(treeView);
            RestoreTreeViewState(treeView);
        }
    }

    private void PopulateTreeView(TreeView treeView)
    {
        treeView.Nodes.Clear();

        // Papírok és mappák összegyűjtése és rendezése index alapján
        var allNodes = new List<TreeNode>();

        // Top-level folders and templates are merged into one order by Index, e.g. a template with
        // Index 0 comes before a folder with Index 1; OrderBy is stable, so on equal indexes
        // folders stay ahead of templates.
        foreach (var folder in Data.Folders.OrderBy(f => f.Index))
        {
            allNodes.Add(CreateTreeNode(folder));
        }

        foreach (var template in Data.Templates.OrderBy(t => t.Index))
        {
            var templateNode = new TreeNode(template.Name)
            {
                Tag = template,
                ImageIndex = 1,  // Add the image index for templates
                SelectedImageIndex = 1  // Add the selected image index for templates
            };
            allNodes.Add(templateNode);
        }

        // Node-okat index szerint rendezve hozzáadjuk a TreeView-hoz
        foreach (var node in allNodes.OrderBy(n => (n.Tag as Folder)?.Index ?? (n.Tag as Template)?.Index))
        {
            treeView.Nodes.Add(node);
        }
    }
    public void SaveData()
    {
        string jsonContent = JsonConvert.SerializeObject(Data, Formatting.Indented);
        File.WriteAllText(DataFilePath, jsonContent);
    }

    public void SaveTreeViewStructure(TreeView treeView)
    {
        // The lists are emptied and refilled from node Tags, so any folder or template with no
        // node in the tree is dropped from the file.
        Data.Folders.Clear();
        Data.Templates.Clear();
        Data.NodeStates.Clear();

        foreach (TreeNode node in treeView.Nodes)
        {
            SaveNodeStructure(node, null);
            SaveNodeState(node);
        }

        SaveData();
    }

    private void SaveNodeStructure(TreeNode node, Folder parentFolder)
    {
        if (node.Tag is Folder folder)
        {
            // The same Folder instances are reused, so their child lists are cleared here and
            // rebuilt from the child nodes below.
            folder.IsExpanded = node.IsExpanded;
            folder.SubFolders.Clear();
            folder.Templates.Clear();

            if (parentFolder == null)
            {
                Data.Folders.Add(folder);
            }
            else
            {
                parentFolder.SubFolders.Add(folder);
            }

            foreach (TreeNode subNode in node.Nodes)
            {
                SaveNodeStructure(subNode, folder);
            }
        }
        else if (node.Tag is Template template)
        {
            if (parentFolder == null)
            {
                Data.Templates.Add(template);
            }
            else
            {
                parentFolder.Templates.Add(template);
            }
        }

        // Every node visited adds an entry here, subfolders and templates included; restoring uses
        // the first entry whose FullPath matches.
        Data.NodeStates.Add(new NodeState
        {
            FullPath = node.FullPath,
            IsExpanded = node.IsExpanded
        });
    }

    private void SaveNodeState(TreeNode node)
    {
        Data.NodeStates.Add(new NodeState
        {
            FullPath = node.FullPath,
            IsExpanded = node.IsExpanded
        });

        foreach (TreeNode childNode in node.Nodes)
        {
            SaveNodeState(childNode);
        }
    }

    public void RestoreTreeViewState(TreeView treeView)
    {
        foreach (TreeNode node in treeView.Nodes)
        {
            RestoreNodeState(node);
        }
    }

    private void RestoreNodeState(TreeNode node)
    {
        // FullPath joins node texts with the tree's path separator, so sibling nodes with the same
        // text share one state entry; the list is scanned linearly for each node.
        var nodeState = Data.NodeStates.FirstOrDefault(s => s.FullPath == node.FullPath);
        if (nodeState != null)
        {
            // Collapse(false) folds only this node; its children are handled by the recursion
            // below.
            if (nodeState.IsExpanded)
                node.Expand();
            else
                node.Collapse(false);
        }

        foreach (TreeNode childNode in node.Nodes)
        {
            RestoreNodeState(childNode);
        }
    }

    /// <summary>
    /// Unlike the top level, subfolders and templates are sorted separately, and all subfolders
    /// come before all templates whatever their Index.
    /// </summary>
    private TreeNode CreateTreeNode(Folder folder)
    {
        var node = new TreeNode(folder.Name)
        {
            ImageIndex = 0,  // Add the image index for folders
            SelectedImageIndex = 0,  // Add the selected image index for folders
            Tag = folder
        };

        foreach (var subFolder in folder.SubFolders.OrderBy(sf => sf.Index))
        {
            node.Nodes.Add(CreateTreeNode(subFolder));
        }

        foreach (var template in folder.Templates.OrderBy(t => t.Index))
        {
            var templateNode = new TreeNode(template.Name)
            {
                Tag = template,
                ImageIndex = 1,  // Add the image index for templates
                SelectedImageIndex = 1  // Add the selected image index for templates
            };
            node.Nodes.Add(templateNode);
        }

        return node;
    }
}
/// <summary>
/// Root object serialized to Data.json; only NodeStates defaults to an empty list.
/// </summary>
public class Data
{
    public List<Folder> Folders { get; set; }
    public List<Template> Templates { get; set; }
    public List<NodeState> NodeStates { get; set; } = new List<NodeState>();
}
public class NodeState
{
    public string FullPath { get; set; }
    public bool IsExpanded { get; set; }
}
public class Folder
{
    public string Name { get; set; }
    public bool IsExpanded { get; set; }
    /// <summary>
    /// Sort key among siblings when the tree is built.
    /// </summary>
    public int Index { get; set; }
    public List<Folder> SubFolders { get; set; } = new List<Folder>();
    public List<Template> Templates { get; set; } = new List<Template>();
}

public class Template
{
    public string Name { get; set; }
    public string Content { get; set; }
    public string RtfContent { get; set; }
    public Keys Hotkey { get; set; }
    public int Index { get; set; }
    /// <summary>
    /// File names that the insertion code resolves against "Attaches" or "RemoteAttaches".
    /// </summary>
    public List<string> AttachedFiles { get; set; } = new List<string>();
}
