namespace SelveNor
{
    public enum ServerFeature
    {
        /// <summary>
        /// Anonymous upload to a FileDrop page, from server version 2.3.29.
        /// </summary>
        AnonymousFileDrop,
    }
}
