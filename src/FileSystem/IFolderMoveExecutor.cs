namespace SelveNor.FileSystem
{
    /// <summary>
    /// A prepared move or rename of a local folder.
    /// </summary>
    public interface IFolderMoveExecutor
    {
        /// <summary>
        /// The folder's path after the move.
        /// </summary>
        string FullPath { get; }

        void Execute();
    }
}
