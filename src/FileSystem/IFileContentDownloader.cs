namespace SelveNor.FileSystem
{
    /// <summary>
    /// Fetches file content for the library; the program lets it read local files.
    /// </summary>
    public interface IFileContentDownloader
    {
        bool AllowLocalFileSystem { get; set; }
    }
}
