namespace SelveNor.FileSystem
{
    /// <summary>
    /// The id and name of a server folder or file.
    /// </summary>
    public class RemoteMoniker
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
