/*
 * Whether the recipients of a sent message get notified.
 */
namespace SelveNor
{
    public enum NotifyRecipientMode
    {
        NotifyAllRecipients,
        DoNotNotifyRecipients,
    }
}
