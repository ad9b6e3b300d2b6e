namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// Which answers of the server count as success.
    /// </summary>
    public enum ExpectHttpStatus
    {
        Success,
        /// <summary>
        /// 404 counts as success too, as for deleting what may be gone already.
        /// </summary>
        NotFoundOrSuccess,
    }
}
