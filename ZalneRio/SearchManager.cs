/*
 * Runs a search string against sync engines and collects the matching files and folders.
 * GetSearchResult picks the scope: a given folder's provider replaces the one passed in. With a
 * provider, it asks the one engine that getEngine finds by account name and provider name. With
 * neither a provider nor a folder, it asks every engine in the list and joins their results.
 */
using System.Collections.Generic;
using System.Collections.Specialized;

namespace GarraNor
{
    public class SearchManager
    {
        private StringCollection fileList;
        private string searchString;
        private StorageProvider provider;
        private SyncFolder folder;
        /// <summary>
        /// Supplied by the caller. It is both the set searched in the all-engines case and the pool
        /// that getEngine looks in.
        /// </summary>
        List<BaseSyncEngine> engineList;

        public SearchManager(string searchString,StorageProvider provider,SyncFolder folder, List<BaseSyncEngine> engineList)
        {
            fileList = new StringCollection();
            this.searchString = searchString;
            this.provider = provider;
            this.folder = folder;
            this.engineList = engineList;
        }

        public void GetSearchResult(out List<SyncFile> syncFiles, out List<SyncFolder> syncFolders)
        {
            // Starting with empty lists lets the all-engines path append. The single-engine paths
            // replace these lists with the engine's own.
            syncFiles = new List<SyncFile>();
            syncFolders = new List<SyncFolder>();

            if (folder != null)
            {
                provider = folder.Provider;
            }
            if (provider == null)
            {
                if(folder == null) // search all
                {
                    foreach (var engine in engineList)
                    {
                        List<SyncFile> list;
                        List<SyncFolder> list2;
                        engine.SearchFileAndFolder(searchString, folder, out list, out list2);

                        // Results are appended in engineList order, and nothing is removed when
                        // two engines return the same item.
                        syncFiles.AddRange(list);
                        syncFolders.AddRange(list2);
                    }
                }
                else
                {
                    var engine = getEngine(folder.Provider.AccountName, folder.Provider.Name);
                    engine.SearchFileAndFolder(searchString, folder, out syncFiles, out syncFolders);
                }
            }
            else
            {
                var engine = getEngine(provider.AccountName, provider.Name);
                engine.SearchFileAndFolder(searchString, folder, out syncFiles, out syncFolders);
            
            }
        }

        /// <summary>
        /// Scans the engines in order and returns the first whose CurrentProvider matches both
        /// accountName and name. It returns null when none matches.
        /// </summary>
        private BaseSyncEngine getEngine(string accountName, string name)
        {
            for (int i = 0; i < engineList.Count; i++)
            {
                 
                if (engineList[i].CurrentProvider.AccountName == accountName && engineList[i].CurrentProvider.Name == name)
                {
                   return engineList[i];
                }
            }
            return null;
        }

    }
}
