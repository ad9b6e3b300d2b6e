namespace SelveNor.FileSystem
{
    /// <summary>
    /// Moves or renames a local folder as the server did; a rename also becomes the folder's
    /// stored server name.
    /// </summary>
    internal class FolderMoveExecutor : IFolderMoveExecutor
    {
        private readonly SyncLocalFolderInfo folder;
        private readonly bool rename;

        public FolderMoveExecutor(SyncLocalFolderInfo folder, string fullPath, bool rename)
        {
            this.folder = folder;
            this.rename = rename;
            FullPath = fullPath;
        }

        public string FullPath { get; }

        public void Execute()
        {
            folder.MoveTo(FullPath);
            if (rename && folder.RemoteFolder.Moniker != null)
            {
                folder.RemoteFolder.UpdateName(folder.Name);
                LocalFolderInfoProvider.UpdateContainer(folder.FolderPath, c => c.RemoteFolderInfo.UpdateName(folder.Name));
            }
        }
    }
}
