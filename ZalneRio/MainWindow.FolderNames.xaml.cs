/*
 * Decides whether a folder name is free under a sync folder by querying the metadata store of the
 * engine that serves that folder's provider. The folder's concrete type selects the engine,
 * fetched through getEngine by provider account and name, and the key used for the store lookup.
 * The partial MainWindow also declares a Registration enum.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace GarraNor
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Returns false when the store lookup yields any name, meaning the name is taken, and true
		/// otherwise.
		/// </summary>
		private bool AlreadyFolderExisted(string folderName, SyncFolder createdFolder)
		{
			String existName = null;
			if (createdFolder is GoogleDocsSyncFolder)
			{

			}
			else if (createdFolder is BoxNetSyncFolder)
			{
				BoxNetSyncEngine engine = getEngine(createdFolder.Provider.AccountName, createdFolder.Provider.Name) as BoxNetSyncEngine;
				BoxNetSyncFolder newlyCreatedFolder = createdFolder as BoxNetSyncFolder;
				// Box and SugarSync are looked up by directory id, and Dropbox and FTP by folder
				// path; any non-null result counts as a match.
				existName = (engine.BoxNetMetadataStore.FileOrFolderExist(folderName, newlyCreatedFolder.DirId));
				if (existName != null)
				{
					return false;
				}
			}
			else if (createdFolder is DropBoxSyncFolder)
			{
				DropBoxSyncEngine engine = getEngine(createdFolder.Provider.AccountName, createdFolder.Provider.Name) as DropBoxSyncEngine;
				DropBoxSyncFolder newlyCreatedFolder = createdFolder as DropBoxSyncFolder;
				existName = (engine.DropBoxMetadataStore.FileOrFolderExist(folderName, newlyCreatedFolder.FolderPath));
				if (existName != null)
				{
					return false;
				}
			}
			else if (createdFolder is SugarSyncFolder)
			{
				SugarSyncEngine engine = getEngine(createdFolder.Provider.AccountName, createdFolder.Provider.Name) as SugarSyncEngine;
				SugarSyncFolder newlyCreatedFolder = createdFolder as SugarSyncFolder;
				existName = (engine.SugarSyncMetadataStore.FileOrFolderExist(folderName, newlyCreatedFolder.DirId));
				if (existName != null)
				{
					return false;
				}
			}
			else if (createdFolder is FTPSyncFolder)
			{
				FTPSyncEngine engine = getEngine(createdFolder.Provider.AccountName, createdFolder.Provider.Name) as FTPSyncEngine;
				FTPSyncFolder newlyCreatedFolder = createdFolder as FTPSyncFolder;
				existName = (engine.FTPMetadataStore.FileOrFolderExist(folderName, newlyCreatedFolder.FolderPath));
				if (existName != null)
				{
					return false;
				}
			}
			// Also reached for Google Docs folders, a null folder or any other folder type, since
			// no lookup runs for them.
			return true;
		}

		/// <summary>
		/// Three possible outcomes of a registration attempt.
		/// </summary>
		private enum Registration
		{
			AlreadyRegistered,
			NewRegistered,
			RegistrationCancelled
		}
	}
}
