using System.IO;

namespace GarraNor
{
    /// <summary>
    /// Keeps the hidden sidecar &lt;guid&gt;.meta beside a cached file, holding the file's length and
    /// local last-write ticks at download or upload time, separated by ";" (e.g. "2048;634712345678901234").
    /// BaseSyncEngine.isFileUpdated compares the file with it to detect a local edit.
    /// </summary>
    public static class ClientFileMetadataManager
    {
        public static void SetMetadata(string localFilePath, string guid)
        {
            FileInfo file = new FileInfo(localFilePath);
            string metaFilePath = Path.Combine(file.DirectoryName, guid + ".meta");
            // A hidden file cannot be overwritten, so an earlier sidecar is deleted first.
            if (File.Exists(metaFilePath))
                File.Delete(metaFilePath);
            File.WriteAllText(metaFilePath, file.Length + ";" + file.LastWriteTime.Ticks);
            File.SetAttributes(metaFilePath, FileAttributes.Hidden);
        }

        public static void UpdateMetadata(string guid, string localFilePath)
        {
            SetMetadata(localFilePath, guid);
        }

        public static void GetMetadata(string metaFilePath, out long length, out long lmt)
        {
            string[] values = File.ReadAllText(metaFilePath).Split(';');
            length = long.Parse(values[0]);
            lmt = long.Parse(values[1]);
        }
    }
}
