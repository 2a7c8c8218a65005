namespace GarraNor
{
	public enum Operation
	{
		/// <summary>
		/// Download kinds take 0 to 4, Upload kinds 5 to 9 and Login 10, by declaration order; the
		/// names the engines report their errors under follow from 11.
		/// </summary>
		DownloadInsert,
		DownloadUpdate,
		DownloadDelete,
		DownloadRename,
		DownloadMove,
		UploadInsert,
		UploadUpdate,
		UploadDelete,
		UploadRename,
		UploadMove,
		Login,
		Journaling,
		UploadFile,
		DownloadFile,
		UpdateFile,
		RenameFile,
		Move,
		Instantiate,
		Create,
		Download,
		Update,
		Delete,
		Remove,
		Rename,
		FTP,
		INSERT,
		DOWNLOAD,
		UPDATE,
		REMOVE,
		DELETE,
		RENAME,
		MOVE,
		Insert,
		ConnectingToServer
	}
}
