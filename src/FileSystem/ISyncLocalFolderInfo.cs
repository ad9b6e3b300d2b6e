namespace SelveNor.FileSystem
{
    /// <summary>
    /// A local folder of a sync, with the server folder it is bound to.
    /// </summary>
    public interface ISyncLocalFolderInfo
    {
        string Name { get; }

        string FolderPath { get; }

        bool Exists { get; }

        /// <summary>
        /// Never null: a folder not bound yet gives one without a Moniker.
        /// </summary>
        RemoteFolderInfo RemoteFolder { get; set; }

        void Create();

        void Refresh();

        void DeleteIfEmpty();

        IFileEnumerator CreateFileEnumerator();

        /// <summary>
        /// The bound server folder with the files of the last sync.
        /// </summary>
        RemoteFolderInfo RemoteFolderWithFiles();

        IFolderMoveExecutor Move(ISyncLocalFolderInfo newParent);

        IFolderMoveExecutor Rename(string newName);
    }
}
