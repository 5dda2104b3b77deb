using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;

/// <summary>
/// Builds a zip of the chosen folders and templates as RemoteData.json plus their attachment files
/// under RemoteAttaches.
/// </summary>
public class ArchiveManager
{
    private DataManager dataManager;

    public ArchiveManager(DataManager dataManager)
    {
        this.dataManager = dataManager;
    }

    public void GenerateArchive()
    {
        using (var selectionForm = new SelectionForm(dataManager.Data))
        {
            if (selectionForm.ShowDialog() == DialogResult.OK)
            {
                SaveArchive(selectionForm.SelectedItems);
            }
        }
    }

    private void SaveArchive(List<TreeNode> selectedItems)
    {
        using (var saveFileDialog = new SaveFileDialog())
        {
            saveFileDialog.Filter = "ZIP Archive|*.zip";
            saveFileDialog.Title = "Save Archive";
            saveFileDialog.FileName = "RemoteData.zip";

            if (saveFileDialog.ShowDialog() == DialogResult.OK)
            {
                CreateArchive(selectedItems, saveFileDialog.FileName);
            }
        }
    }

    /// <summary>
    /// Folders and templates are added as they are checked, except those inside a checked folder,
    /// which the folder already holds.
    /// </summary>
    private void CreateArchive(List<TreeNode> selectedItems, string archivePath)
    {
        var data = new Data
        {
            Folders = new List<Folder>(),
            Templates = new List<Template>()
        };

        foreach (var item in selectedItems)
        {
            var parent = item.Parent;
            while (parent != null && !parent.Checked) parent = parent.Parent;
            if (parent != null) continue;

            if (item.Tag is Folder folder)
            {
                data.Folders.Add(folder);
            }
            else if (item.Tag is Template template)
            {
                data.Templates.Add(template);
            }
        }

        // The staging folder has a fixed name under the temp path, so files left by an earlier run
        // are removed first.
        var baseDataDirectory = Path.Combine(Path.GetTempPath(), "RemoteData");
        if (Directory.Exists(baseDataDirectory))
        {
            Directory.Delete(baseDataDirectory, true);
        }
        Directory.CreateDirectory(baseDataDirectory);

        // JSON fájl létrehozása
        var jsonFilePath = Path.Combine(baseDataDirectory, "RemoteData.json");
        var jsonData = JsonConvert.SerializeObject(data, Formatting.Indented);
        File.WriteAllText(jsonFilePath, jsonData);

        // RemoteAttaches mappa létrehozása és az attachmentek másolása
        var attachmentsDirectory = Path.Combine(baseDataDirectory, "RemoteAttaches");
        Directory.CreateDirectory(attachmentsDirectory);

        IEnumerable<Template> TemplatesOf(Folder folder) => folder.Templates.Concat(folder.SubFolders.SelectMany(TemplatesOf));
        foreach (var template in data.Templates.Concat(data.Folders.SelectMany(TemplatesOf)))
        {
            // Top-level templates and those of the exported folders and their subfolders are
            // walked.
            foreach (var file in template.AttachedFiles)
            {
                // Files with the same name overwrite each other in the one flat folder, so the
                // last copy wins.
                var fileName = Path.GetFileName(file);
                var destPath = Path.Combine(attachmentsDirectory, fileName);
                File.Copy(Path.Combine(Application.StartupPath, "Attaches", file), destPath, true);
            }
        }

        // Archívum létrehozása
        if (File.Exists(archivePath))
        {
            File.Delete(archivePath);
        }

        ZipFile.CreateFromDirectory(baseDataDirectory, archivePath);

        // Temp mappa törlése
        Directory.Delete(baseDataDirectory, true);
    }
}
