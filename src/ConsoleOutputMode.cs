namespace SelveNor
{
    /// <summary>
    /// What the worker writes to the console (/c switch).
    /// </summary>
    public enum ConsoleOutputMode
    {
        Silent,
        Verbose,
        /// <summary>
        /// The default (/c:n): the same output as Verbose.
        /// </summary>
        NormalVerbose = Verbose,
        ExtendedVerbose,
        AttachmentIdOnly,
        MessageOnly,
    }
}
