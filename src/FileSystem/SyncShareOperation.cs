namespace SelveNor.FileSystem
{
    /// <summary>
    /// A share operation of /syncmode:sc, sd or sp.
    /// </summary>
    public enum SyncShareOperation
    {
        None,
        Create,
        Delete,
        Purge,
    }
}
