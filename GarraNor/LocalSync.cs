/*
 * Defines plain data records for sync work: PendingUpdate holds a file's absolute path, Lmt and
 * length, PendingDownload holds a source key, provider, folder flag and downloaded path, and
 * UploadedSignal pairs an id with a success flag and an optional committed id. Their values are
 * set in the constructors.
 */
using System;
using System.IO;

namespace GarraNor
{
	public class PendingUpdate : PendingOperation
	{
		public string AbsoluteName { get; private set; }

		public string Guid
		{
			get
			{
				// Returns the name of the folder that holds the file: for C:\data\abc\file.txt,
				// GetDirectoryName gives C:\data\abc, then GetFileName gives abc.
				string directoryName = Path.GetDirectoryName(this.AbsoluteName);
				return Path.GetFileName(directoryName);
			}
		}

		public long Lmt { get; private set; }

		public long Length { get; private set; }

		public PendingUpdate(string absoluteName, long lmt, long length)
		{
			this.AbsoluteName = absoluteName;
			this.Lmt = lmt;
			this.Length = length;
		}
	}

	public class UploadedSignal
	{
		public string Id;

		public string CommittedId = null;

		public bool Success;

		public UploadedSignal(string id, bool success, string committedId)
		{
			this.Id = id;
			this.Success = success;
			this.CommittedId = committedId;
		}

		/// <summary>
		/// CommittedId keeps its null initializer here.
		/// </summary>
		public UploadedSignal(string id, bool success)
		{
			this.Id = id;
			this.Success = success;
		}
	}

	[Serializable]
	public class PendingDownload : PendingOperation
	{
		public string SourceKey { get; private set; }

		public StorageProvider Provider { get; private set; }

		public bool IsFolder { get; private set; }

		public string DownloadedPath { get; private set; }

		public PendingDownload(string sourceKey, StorageProvider provider, bool isFolder, string downloadedPath)
		{
			this.SourceKey = sourceKey;
			this.Provider = provider;
			this.IsFolder = isFolder;
			this.DownloadedPath = downloadedPath;
		}
	}
}
