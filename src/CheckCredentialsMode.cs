namespace SelveNor
{
    public enum CheckCredentialsMode
    {
        NoCheck,
        /// <summary>
        /// Log on with user name and password (/u, /p).
        /// </summary>
        Logon,
        /// <summary>
        /// Check the API key by reading the server's settings.
        /// </summary>
        InitWithKey,
        /// <summary>
        /// Get the API key through the browser sign-in.
        /// </summary>
        InteractiveLogon,
    }
}
