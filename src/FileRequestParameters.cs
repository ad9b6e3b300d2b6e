/*
 * Plain settings holder for a file request: recipient, subject and message text, whether an e-mail
 * goes out, plus optional expiry, copy and reuse flags.
 */
using System;

namespace SelveNor
{
    public class FileRequestParameters
    {
        public string Recipient { get; set; }

        public string Subject { get; set; }

        public string Message { get; set; }

        public bool SendEmail { get; set; }

        public DateTime? ExpiresAt { get; set; }

        public bool? BccMyself { get; set; }

        public bool? Multiuse { get; set; }
    }
}
