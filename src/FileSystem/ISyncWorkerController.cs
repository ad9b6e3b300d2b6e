namespace SelveNor.FileSystem
{
    /// <summary>
    /// Told of the sync's progress.
    /// </summary>
    public interface ISyncWorkerController
    {
        void OnSyncLocalFile(ISyncLocalFileInfo file);
    }
}
