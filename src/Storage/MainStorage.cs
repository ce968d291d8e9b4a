using System;
using System.IO;

namespace Ixtelin.Storage
{
    /// <summary>
    /// The projects that keep their storage here
    /// </summary>
    public enum Storage_Project
    {
        Synapse = 0
    }

    /// <summary>
    /// Each project's storage folder, &lt;LocalApplicationData&gt;/Ixtelin/&lt;ProjectName&gt;,
    /// holding the Updates folder where the project's downloaded installers wait
    /// </summary>
    public class MainStorage
    {
        public static readonly MainStorage Instance = new MainStorage();

        public string ProjectNameString(Storage_Project aProject)
        {
            return aProject.ToString();
        }

        public string StorageFolder(Storage_Project aProject)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixtelin", ProjectNameString(aProject));
        }

        public void Initialize(Storage_Project aProject)
        {
            Project = aProject;
            Directory.CreateDirectory(UpdatesFolder);
        }

        public Storage_Project Project { get; private set; }

        public string UpdatesFolder
        {
            get { return Path.Combine(StorageFolder(Project), "Updates"); }
        }
    }
}
