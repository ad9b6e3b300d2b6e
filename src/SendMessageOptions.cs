/*
 * Delivery settings of a sent message: recipient notification, an optional expiry time or download
 * count, and who may download.
 */
using System;

namespace SelveNor
{
    public class SendMessageOptions
    {
        public NotifyRecipientMode NotifyRecipients { get; set; }

        public DateTime? ExpiresAt { get; set; }

        /// <summary>
        /// Null leaves the server's default.
        /// </summary>
        public SecureOption? SecureOption { get; set; }

        public int? ExpiresAfterDownloads { get; set; }
    }
}
