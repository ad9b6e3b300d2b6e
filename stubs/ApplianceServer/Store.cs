// Stand-in appliance: its in-memory state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ApplianceServer
{
    public class Store
    {
        private long nextId;

        public Store(ServerConfig config)
        {
            Config = config;
        }

        public ServerConfig Config { get; }

        /// <summary>
        /// Lock this while reading or changing the collections below.
        /// </summary>
        public object Sync { get; } = new object();

        public Dictionary<string, StoredAttachment> Attachments { get; } = new Dictionary<string, StoredAttachment>();

        public List<StoredMessage> Messages { get; } = new List<StoredMessage>();

        /// <summary>
        /// Notification e-mail that the real server would send.
        /// </summary>
        public List<Notification> Notifications { get; } = new List<Notification>();

        public Account FindByKey(string key)
        {
            return Config.Accounts.FirstOrDefault(a => a.ApiKey == key);
        }

        public Account FindByEmail(string email)
        {
            return Config.Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A new id, unique in this run.
        /// </summary>
        public string NewId()
        {
            return Interlocked.Increment(ref nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// An uploaded file; Content is set once every chunk is there.
    /// </summary>
    public class StoredAttachment
    {
        public string Id { get; set; }

        /// <summary>
        /// The uploader's e-mail, or the FileDrop's owner.
        /// </summary>
        public string Owner { get; set; }

        public string FileName { get; set; }

        public int ChunksCount { get; set; } = 1;

        public Dictionary<int, byte[]> Chunks { get; } = new Dictionary<int, byte[]>();

        public byte[] Content { get; set; }

        /// <summary>
        /// SHA-256 of Content, lowercase hex.
        /// </summary>
        public string Checksum { get; set; }
    }

    /// <summary>
    /// A message in the inbox of each of its recipients.
    /// </summary>
    public class StoredMessage
    {
        public string Id { get; set; }

        public string Sender { get; set; }

        public List<string> To { get; set; } = new List<string>();

        public List<string> Cc { get; set; } = new List<string>();

        public List<string> Bcc { get; set; } = new List<string>();

        public string Subject { get; set; }

        public string Body { get; set; }

        public List<string> AttachmentIds { get; set; } = new List<string>();

        public DateTime SentAt { get; set; } = DateTime.UtcNow;

        public DateTime? ExpiresAt { get; set; }

        public IEnumerable<string> Recipients => To.Concat(Cc).Concat(Bcc);
    }

    public class Notification
    {
        public string To { get; set; }

        public string Subject { get; set; }

        public string Text { get; set; }
    }

    public class StoredLink
    {
        public string AttachmentId { get; set; }

        public string Owner { get; set; }

        /// <summary>
        /// Null: no password asked.
        /// </summary>
        public string Password { get; set; }

        public bool RequireAuthentication { get; set; }

        public bool DownloadReceipt { get; set; }

        public DateTime? ExpiresAt { get; set; }
    }

    public class StoredFileRequest
    {
        public string Owner { get; set; }

        public string Subject { get; set; }

        public string Message { get; set; }

        public bool Multiuse { get; set; }

        public DateTime? ExpiresAt { get; set; }
    }
}
