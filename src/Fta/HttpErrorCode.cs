namespace SelveNor.Fta
{
    /// <summary>
    /// Why a server call failed.
    /// </summary>
    public enum HttpErrorCode
    {
        Unknown,
        /// <summary>
        /// The server could not be reached.
        /// </summary>
        ErrorConnectingToServer,
        /// <summary>
        /// 401: wrong API key, or wrong e-mail or password.
        /// </summary>
        InvalidUsernamePassword,
        ApplicationPasswordRequired,
        InvalidApplicationPassword,
        PasswordExpired,
        /// <summary>
        /// 403: the account may not do this.
        /// </summary>
        Forbidden,
        /// <summary>
        /// 404: no such item.
        /// </summary>
        NotFound,
        /// <summary>
        /// 422: the server refused the input.
        /// </summary>
        ValidationFailed,
        ServerError,
    }
}
