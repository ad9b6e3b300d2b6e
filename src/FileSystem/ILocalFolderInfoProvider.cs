namespace SelveNor.FileSystem
{
    /// <summary>
    /// The sync's local side: the state each folder keeps, and the workers on its files.
    /// </summary>
    public interface ILocalFolderInfoProvider
    {
        RemoteFolderInfoContainer GetRemoteFolderInfo(ISyncLocalFolderInfo folder);

        /// <summary>
        /// The server folder that the local folder was bound to at the last sync.
        /// </summary>
        RemoteFolderInfo ReadRemoteFolderInfo(ISyncLocalFolderInfo folder);

        void Save(RemoteFolderInfoContainer container);

        /// <summary>
        /// The name of the server folder for the local folder.
        /// </summary>
        string ServerFolderName(ISyncLocalFolderInfo folder);

        IFolderSynchronizer CreateFolderSynchronizer(ISyncLocalFolderInfo folder, RemoteFolderInfo remoteFolder);

        IUpdateFileWorker CreateUpdateFileWorker(ISyncLocalFileInfo file);

        IFileWriter CreateFileWriter(ISyncLocalFileInfo file);

        void Move(ISyncLocalFileInfo file, ISyncLocalFolderInfo newFolder);

        bool Rename(ISyncLocalFileInfo file, string newName);
    }
}
