namespace SelveNor.HttpHelpers
{
    /// <summary>
    /// How one request's answer is read.
    /// </summary>
    public class HttpReader
    {
        public ExpectHttpStatus ExpectHttpStatus { get; set; }
    }
}
