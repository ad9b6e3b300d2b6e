namespace SelveNor.FileSystem
{
    /// <summary>
    /// Whether a sync replays the server's change log (/syncincremental).
    /// </summary>
    public enum UseIncrementalSync
    {
        Yes = 0,
        No = 1,
        NoIncremental = No,
        Only = 2,
        IncrementalOnly = Only,
    }
}
