public class TemplateManager
{
    private DataManager dataManager;

    public TemplateManager(DataManager dataManager)
    {
        this.dataManager = dataManager;
    }

    /// <summary>
    /// Adds "New Template" at the root, or to the first folder found depth-first with that name,
    /// and saves.
    /// </summary>
    public Template AddNewTemplate(string folderName = null)
    {
        var newTemplate = new Template { Name = "New Template" };
        if (string.IsNullOrEmpty(folderName))
        {
            newTemplate.Index = dataManager.Data.Templates.Count;
            dataManager.Data.Templates.Add(newTemplate);
        }
        else
        {
            var folder = FolderManager.FindFolder(dataManager.Data.Folders, folderName);
            if (folder != null)
            {
                newTemplate.Index = folder.Templates.Count;
                folder.Templates.Add(newTemplate);
            }
        }
        dataManager.SaveData();
        return newTemplate;
    }
}
