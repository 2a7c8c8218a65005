using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace GarraNor
{
    /// <summary>
    /// One remote file as the metadata stores describe it. FilePath is "/dir/name" for DropBox and
    /// FTP and "Parent\name" for Box and Google. The window binds to it, and an inline rename
    /// shows its validation message through Error.
    /// </summary>
    public class SyncFile : INotifyPropertyChanged
    {
        private bool fileIsChecked;
        private bool isOpening;
        private string error;

        public event PropertyChangedEventHandler PropertyChanged;

        public SyncFile(DateTime lmt, string filePath, StorageProvider provider, string type, long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
        {
            LastModifiedDateTime = lmt;
            FilePath = filePath;
            Provider = provider;
            Type = type;
            Length = length;
            IsShared = isShared;
            Categories = categories;
            IsChanged = isChanged;
            GuidFolder = guidFolder;
        }

        public DateTime LastModifiedDateTime { get; private set; }

        public string FilePath { get; private set; }

        public StorageProvider Provider { get; private set; }

        /// <summary>
        /// The extension without its dot, or the provider's own type when the name has none.
        /// </summary>
        public string Type { get; private set; }

        public long Length { get; private set; }

        public bool IsShared { get; private set; }

        public List<string> Categories { get; private set; }

        public bool IsChanged { get; set; }

        /// <summary>
        /// Folder name of the local copy; GuidManager tells a synchronized copy from an opened one.
        /// </summary>
        public string GuidFolder { get; private set; }

        public string FileName
        {
            get { return SyncPath.Leaf(FilePath); }
        }

        public string ParentFolderPath
        {
            get { return SyncPath.Parent(FilePath); }
        }

        /// <summary>
        /// Whether the file has a synchronized local copy.
        /// </summary>
        public bool IsSync
        {
            get { return GuidManager.IsSyncGuid(GuidFolder); }
        }

        public bool IsOpening
        {
            get { return isOpening; }
            set { isOpening = value; Changed("IsOpening"); }
        }

        public bool IsRenameFile { get; set; }

        public bool FileIsChecked
        {
            get { return fileIsChecked; }
            set { fileIsChecked = value; Changed("FileIsChecked"); }
        }

        public string Error
        {
            get { return error; }
        }

        public void SetError(string message)
        {
            error = message;
            Changed("Error");
        }

        public void ClearErrors()
        {
            SetError(null);
        }

        /// <summary>
        /// False, with the message set, for an extension Windows would not allow in a name.
        /// </summary>
        public bool ExtensionValidation(string extension)
        {
            if (ZalneRioUtility.ContainInvalidChar(extension))
            {
                SetError("The extension cannot contain \\ / : * ? \" < > |.");
                return false;
            }
            return true;
        }

        /// <summary>
        /// False, with the message set, for an empty name or one Windows would not allow.
        /// </summary>
        public bool FileValidation(string name)
        {
            if (string.IsNullOrEmpty(name.Trim()))
                SetError("Please enter file name.");
            else if (ZalneRioUtility.ContainInvalidChar(name))
                SetError("A file name cannot contain \\ / : * ? \" < > |.");
            else
            {
                ClearErrors();
                return true;
            }
            return false;
        }

        public void AlreadyFileExisted()
        {
            SetError("There is already a file with this name.");
        }

        private void Changed(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }

    /// <summary>
    /// Splits the stores' keys, which use '/' (DropBox, FTP) or '\' (Box, Google).
    /// </summary>
    static class SyncPath
    {
        internal static string Leaf(string path)
        {
            return path == null ? null : path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        /// <summary>
        /// "/a" for "/a/b", and "" for a top-level "/b".
        /// </summary>
        internal static string Parent(string path)
        {
            int index = path == null ? -1 : path.LastIndexOfAny(new[] { '/', '\\' });
            return index < 0 ? "" : path.Substring(0, index);
        }
    }
}
