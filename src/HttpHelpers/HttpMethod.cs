/*
 * The four request verbs that share operations are sent with.
 */
namespace SelveNor.HttpHelpers
{
    public enum HttpMethod
    {
        Get,
        Post,
        Put,
        Delete,
    }
}
