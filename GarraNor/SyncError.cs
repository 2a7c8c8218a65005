namespace GarraNor
{
    /// <summary>
    /// One error of a sync run, handed to SyncCompleted's handlers for display.
    /// </summary>
    public class SyncError
    {
        public SyncError(string message, StorageProvider provider, Operation operation, string path)
        {
            Message = message;
            Provider = provider;
            Operation = operation;
            Path = path;
        }

        public string Message { get; private set; }

        public StorageProvider Provider { get; private set; }

        public Operation Operation { get; private set; }

        public string Path { get; private set; }
    }
}
