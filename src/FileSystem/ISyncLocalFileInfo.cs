using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// A local file of a sync, with its link to a server file.
    /// </summary>
    public interface ISyncLocalFileInfo
    {
        string FolderPath { get; }

        LocalFileInfo FileInfo { get; }

        /// <summary>
        /// The server file as it was at the last sync; null before the first.
        /// </summary>
        RemoteFileInfo LastSyncFileInfo { get; }

        /// <summary>
        /// The linked server file's state of the last sync, never null.
        /// </summary>
        RemoteFileInfo RemoteState { get; }

        RemoteFileInfo EnsureLastSyncFileInfo();

        /// <summary>
        /// True when the local file is not the one of state.
        /// </summary>
        Task<bool> DetectDifferentContent(RemoteFileInfo state);

        void Delete();

        void Refresh();
    }
}
