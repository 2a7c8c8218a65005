using System.Collections.Generic;
using System.ComponentModel;

namespace GarraNor
{
    /// <summary>
    /// One remote folder as the metadata stores describe it. FolderPath is "/dir" for DropBox and
    /// FTP; Box and Google pass the folder's name. An inline rename or a new folder's name shows
    /// its validation message through Error.
    /// </summary>
    public class SyncFolder : INotifyPropertyChanged
    {
        private string error;

        public event PropertyChangedEventHandler PropertyChanged;

        public SyncFolder(string folderPath, StorageProvider provider, bool hasSubFolder, long lmt, bool isShared, List<string> categories, bool isNewFolder)
        {
            FolderPath = folderPath;
            Provider = provider;
            HasSubFolder = hasSubFolder;
            Lmt = lmt;
            IsShared = isShared;
            Categories = categories;
            IsNewFolder = isNewFolder;
        }

        /// <summary>
        /// The window moves a DropBox or FTP folder object up to its parent by setting it.
        /// </summary>
        public string FolderPath { get; set; }

        public StorageProvider Provider { get; private set; }

        public bool HasSubFolder { get; private set; }

        /// <summary>
        /// DateTime ticks.
        /// </summary>
        public long Lmt { get; private set; }

        public bool IsShared { get; private set; }

        /// <summary>
        /// Category ids as strings; null for search results.
        /// </summary>
        public List<string> Categories { get; private set; }

        public bool IsNewFolder { get; private set; }

        public string FolderName
        {
            get { return SyncPath.Leaf(FolderPath); }
        }

        public string ParentFolderPath
        {
            get { return SyncPath.Parent(FolderPath); }
        }

        public bool IsRenameFolder { get; set; }

        public string Error
        {
            get { return error; }
        }

        public void ClearErrors()
        {
            error = null;
            Changed();
        }

        /// <summary>
        /// False, with the message set, for an empty name or one Windows would not allow.
        /// </summary>
        public bool FolderValidation(string name)
        {
            if (string.IsNullOrEmpty(name.Trim()))
                error = "Please enter folder name.";
            else if (ZalneRioUtility.ContainInvalidChar(name) || ZalneRioUtility.FolderContainsAnyInvalidCharacter(name))
                error = "A folder name cannot contain \\ / : * ? \" < > | or end with a dot or space.";
            else
                error = null;
            Changed();
            return error == null;
        }

        public void AlreadyFolderExisted()
        {
            error = "There is already a folder with this name.";
            Changed();
        }

        private void Changed()
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs("Error"));
        }
    }
}
