namespace SelveNor
{
    /// <summary>
    /// Who may download a message's attachments (/secure).
    /// </summary>
    public enum SecureOption
    {
        SelectedOnly,
        SelectedAndLocal,
        SelectedAndDomain,
        AnyAuthenticated,
        Anyone,
    }
}
