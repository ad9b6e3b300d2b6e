/*
 * The kinds of work a run can do; None is the default, value zero.
 */
namespace SelveNor
{
    public enum WorkerMode
    {
        None,
        UploadAndSend,
        FileRequest,
        FileDropAnonymous,
        FileDropAuthenticated,
        FileLink,
        Download,
        Sync,
        GetApiKey,
    }
}
