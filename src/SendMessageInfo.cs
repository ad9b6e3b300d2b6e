/*
 * The addressing, sender, subject and HTML body of one message to send, with separate To, Cc and
 * Bcc lists.
 */
namespace SelveNor
{
    public class SendMessageInfo
    {
        public string[] RecipientsTo { get; set; }

        public string[] RecipientsCc { get; set; }

        public string[] RecipientsBcc { get; set; }

        public string Sender { get; set; }

        public string Subject { get; set; }

        public string HtmlBody { get; set; }
    }
}
