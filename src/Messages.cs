namespace SelveNor
{
    /// <summary>
    /// Default texts of a sent message.
    /// </summary>
    public static class Messages
    {
        public const string DefaultSubjectLine = "Files sent with ZendaRex";

        public const string DefaultMessageBody = "";
    }
}
