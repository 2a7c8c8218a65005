/*
 * Holds one entry's metadata as a BaseProviderMetadataEntry subtype. The constructor fills, in a
 * single call, both the fields declared here and the inherited Lmt, Length, IsDeleted, OnServer,
 * ClientPath, IsRenamed and IsMoved. After construction only OriRelativeName can be changed from
 * outside, because the other properties declared here have private setters.
 */
using System;

namespace GarraNor
{
    public class FTPMetadataEntry : BaseProviderMetadataEntry
    {
        #region Attributes

        /// <summary>
        /// Unlike the constructor-set fields below, this can be set at any time; nothing in this
        /// class assigns it, so it stays null until a caller sets it.
        /// </summary>
        private string _oriRelativeName;

        private string _id;
        private string _name;
        private Boolean _isFolder;
        private Boolean _isShared;
        private String _hash;
        #endregion
        #region Properties

        /// <summary>
        /// Gets or Sets _oriRelativeName 
        /// </summary>
        public String OriRelativeName
        {
            get { return _oriRelativeName; }
            set { _oriRelativeName = value; }
        }
        /// <summary>
        /// Gets _id
        /// </summary>
        public string Id
        {
            get { return _id; }
            private set { _id = value; }
        }

        /// <summary>
        /// Gets RelativeName
        /// </summary>
        public string RelativeName
        {
            // RelativeName reads and writes the _name field, not a field named after the property.
            get { return _name; }
            private set { _name = value; }
        }

        /// <summary>
        /// Gets _isFolder
        /// </summary>
        public Boolean IsFolder
        {
            get { return _isFolder; }
            private set { _isFolder = value; }
        }

        /// <summary>
        /// Gets _isShared
        /// </summary>
        public Boolean IsShared
        {
            get { return _isShared; }
            private set { _isShared = value; }
        }

        /// <summary>
        /// Gets _hash
        /// </summary>
        public String Hash
        {
            get { return _hash; }
            private set { _hash = value; }
        }
        #endregion

        #region .Ctor

        public FTPMetadataEntry(String id, String relativeName, long lmt, long length, Boolean isFolder, Boolean isShared, Boolean isDeleted, Boolean onServer, string clientPath, Boolean isRenamed, Boolean isMoved, string hash)
        {
            // Values are stored as given with no checks, so null strings stay null, and lmt and
            // length go to the base properties unchanged.
            Id = id;
            RelativeName = relativeName;
            Lmt = lmt;
            Length = length;
            IsFolder = isFolder;
            IsShared = isShared;
            IsDeleted = isDeleted;
            OnServer = onServer;
            ClientPath = clientPath;
            IsRenamed = isRenamed;
            IsMoved = isMoved;
            Hash = hash;
        }
        #endregion
    }
}
