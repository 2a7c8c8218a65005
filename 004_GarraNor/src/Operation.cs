namespace GarraNor
{
	public enum Operation
	{
		/// <summary>
		/// Download kinds take 0 to 4, Upload kinds 5 to 9 and Login 10, by declaration order.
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
		Login
	}
}
