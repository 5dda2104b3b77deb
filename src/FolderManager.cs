/*
 * Adds a folder named "New Folder" either at the top level or under the first folder whose name
 * matches, then saves at once. Its Index is the current sibling count, so it sorts last when the
 * siblings are indexed 0 to n-1.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

public class FolderManager
{
    private DataManager dataManager;

    public FolderManager(DataManager dataManager)
    {
        this.dataManager = dataManager;
    }

    public Folder AddNewFolder(string parentFolderName = null)
    {
        var newFolder = new Folder { Name = "New Folder" };
        if (string.IsNullOrEmpty(parentFolderName))
        {
            // Main level folder
            newFolder.Index = dataManager.Data.Folders.Count;
            dataManager.Data.Folders.Add(newFolder);
        }
        else
        {
            // If no folder matches, the new folder is attached nowhere, yet the data is still
            // saved and the folder returned.
            var parentFolder = FindFolder(dataManager.Data.Folders, parentFolderName);
            if (parentFolder != null)
            {
                newFolder.Index = parentFolder.SubFolders.Count;
                parentFolder.SubFolders.Add(newFolder);
            }
        }
        dataManager.SaveData();
        return newFolder;
    }

    /// <summary>
    /// Depth-first: a folder's whole subtree is searched before its next sibling, and names must
    /// match exactly.
    /// </summary>
    internal static Folder FindFolder(IEnumerable<Folder> folders, string name)
    {
        foreach (var folder in folders)
        {
            if (folder.Name == name)
                return folder;

            var foundFolder = FindFolder(folder.SubFolders, name);
            if (foundFolder != null)
                return foundFolder;
        }
        return null;
    }
}
