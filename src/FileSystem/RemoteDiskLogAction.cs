/*
 * The kinds of change a server log entry records.
 */
namespace SelveNor.FileSystem
{
    public enum RemoteDiskLogAction
    {
        Invalid,
        Create,
        Delete,
        PermanentDelete,
        Restore,
        Move,
        Rename,
    }
}
