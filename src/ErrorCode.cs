namespace SelveNor
{
    /// <summary>
    /// The program's exit codes; 0 means success.
    /// </summary>
    public enum ErrorCode
    {
        WrongParameters = 1,
        FileNotFound = 2,
        AuthenticationFailed = 3,
        ServerConnectionError = 4,
        RuntimeError = 5,
    }
}
