/*
 * Extends the base sync file with a numeric Id; every other argument passes unchanged to the base
 * constructor.
 */
using System;
using System.Collections.Generic;

namespace GarraNor
{
    public class DropBoxSyncFile : SyncFile
    {
        /// <summary>
        /// Other classes can only read it; the constructor sets it.
        /// </summary>
        public long Id { get; private set; }

        public DropBoxSyncFile(long id, DateTime lmt, string filePath, StorageProvider provider, string type, long length, bool isShared, List<string> categories, bool isChanged, string guidFolder)
            : base(lmt, filePath, provider, type, length, isShared, categories, isChanged, guidFolder)
        {
            Id = id;
        }
    }
}
