using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Maps a local folder's files and subfolders to those of its server folder.
    /// </summary>
    public interface IFolderSynchronizer
    {
        void UpdateState(RemoteFolderInfo remoteFolder);

        void SaveState();

        /// <summary>
        /// Links the local file to the server file (null breaks the link) and stores it.
        /// </summary>
        void SaveState(LocalFileInfo localFile, RemoteFileInfo remoteFile);

        IEnumerable<ISyncLocalFileInfo> GetMappedLocalFiles();

        bool NeedResolveLocalFiles { get; }

        Task ResolveLocalFilesAsync(bool includeServerFiles);

        Task<IEnumerable<ISyncLocalFileInfo>> FindMappedLocalFilesByIDAsync(string remoteFileId);

        bool IsNewFile(LocalFileInfo localFile);

        /// <summary>
        /// A local file, not yet existing, with a free copy name for the server copy of file.
        /// </summary>
        ISyncLocalFileInfo FindUniqueName(ISyncLocalFileInfo file);

        IEnumerable<ISyncLocalFolderInfo> GetMappedLocalFolders(Func<RemoteFolderInfo, bool> canDownload);

        void BeforeDownloadingFile(LocalFileInfo localFile);
    }
}
