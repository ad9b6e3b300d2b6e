namespace SelveNor.Fta
{
    /// <summary>
    /// How file content is sent to the server.
    /// </summary>
    public interface IUploadInterface
    {
    }
}
