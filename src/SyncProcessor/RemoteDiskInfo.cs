using System;

namespace SelveNor.SyncProcessor
{
    /// <summary>
    /// The server, key and share of a sync connection.
    /// </summary>
    public class RemoteDiskInfo
    {
        public Uri BaseUri { get; set; }

        public string ApiKey { get; set; }

        public string ShareId { get; set; }
    }
}
