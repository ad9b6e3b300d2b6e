/*
 * Whether a server log entry concerns a folder or a file.
 */
namespace SelveNor.FileSystem
{
    public enum RemoteDiskLogType
    {
        Folder,
        File,
    }
}
