namespace SelveNor.Fta
{
    /// <summary>
    /// The server's answer to a FileDrop delivery.
    /// </summary>
    public class FileDropResult
    {
        /// <summary>
        /// Empty when the server said nothing more.
        /// </summary>
        public string Response { get; set; }
    }
}
