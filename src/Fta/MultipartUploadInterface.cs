namespace SelveNor.Fta
{
    public class MultipartUploadInterface : IUploadInterface
    {
    }
}
