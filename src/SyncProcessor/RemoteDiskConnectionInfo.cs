/*
 * Pairs a sync connection's details with a legacy-server flag.
 */
namespace SelveNor.SyncProcessor
{
    public class RemoteDiskConnectionInfo
    {
        public RemoteDiskInfo RemoteDiskInfo { get; set; }

        public bool IsLegacyServer { get; set; }
    }
}
