namespace GarraNor
{
    using System;
    using System.Collections.Generic;

    public class GoogleDocsSyncFile : SyncFile
    {
        private string _resourceId;

        private string _parentId;  

        /// <summary>
        /// Both ids can be set only through the constructor.
        /// </summary>
        public string ResourceId
        {
            get { return _resourceId; }
            private set { _resourceId = value; }
        }

        public string ParentId
        {
            get { return _parentId; }
            private set { _parentId = value; }
        }

        /// <summary>
        /// Constructor to initialize GoogleDocsSyncFile.
        /// </summary>
        /// <param name="resourceId">Google Docs SDK - Resource Id</param>
        /// <param name="parentId">Google Docs SDK - Parent Id</param>
        /// <param name="lmt">Last Modified Time.</param>
        /// <param name="filePath">
        /// [or] File Name. 
        /// [if file is in root, pass the FileName]
        /// [if file is not in root, pass the FilePath]
        /// FilePath should be combined using Path.Combine(), if file is not in root.
        /// Example: "Fedora" + "/" + File.txt
        /// </param>
        /// <param name="length">Length.</param>
        /// <param name="isShared">Indicates whether the file is shared.</param>
        /// <param name="type">Type of File.</param>
        public GoogleDocsSyncFile(string resourceId, string parentId, long lmt, string filePath, StorageProvider provider, string type,
            long length, bool isShared, List<string> categories, bool isChanged, string guidFolder) : base(new DateTime(lmt), filePath, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            // lmt reaches the base as new DateTime(lmt), so it is read as ticks, and 864000000000
            // means one day after DateTime.MinValue. A negative value or one above
            // DateTime.MaxValue.Ticks throws ArgumentOutOfRangeException before this line runs.
            ResourceId = resourceId;
            ParentId = parentId;
        }
    }
}
