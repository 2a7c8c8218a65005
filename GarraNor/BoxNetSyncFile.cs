/*
 * Adds a Box item id and its parent folder id to the shared sync file record; all other fields
 * pass to the base.
 */
using System;
using System.Collections.Generic;

namespace GarraNor
{
    public class BoxNetSyncFile : SyncFile
    {
        public string Id { get; private set; }

        public string DirId { get; private set; }

        public BoxNetSyncFile(string id, string dirId, long lmt, string filePath, StorageProvider provider, string type,
                              long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
            : base(new DateTime(lmt), filePath, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            Id = id;
            DirId = dirId;
        }
    }
}
