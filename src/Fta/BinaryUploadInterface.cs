namespace SelveNor.Fta
{
    public class BinaryUploadInterface : IUploadInterface
    {
    }
}
