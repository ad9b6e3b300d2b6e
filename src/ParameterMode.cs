namespace SelveNor
{
    /// <summary>
    /// What a bare command word asks for: a worker mode, or help. default(ParameterMode) is an
    /// unknown command.
    /// </summary>
    public struct ParameterMode
    {
        public WorkerMode? WorkerMode { get; set; }

        public bool IsHelp { get; set; }
    }
}
