/*
 * Extends SyncFile with a numeric Id. The constructor passes every other argument straight to the
 * base constructor and then sets Id, whose private setter keeps it fixed after construction.
 */
using System;
using System.Collections.Generic;

namespace GarraNor
{
    public class FTPSyncFile : SyncFile
    {
        #region Properties
        
        /// <summary>
        /// Gets or sets Id
        /// </summary>
        public Int64 Id { get; private set; }
        #endregion
        #region ctor

        public FTPSyncFile(Int64 id, DateTime lmt, String filePath, StorageProvider provider, String type, Int64 length, Boolean isShared, List<string> categories, Boolean isChanged, String guidFolder)
            : base(lmt, filePath, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            Id = id;
        }
        #endregion
    }
}
