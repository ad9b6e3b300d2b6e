using System;

namespace SelveNor
{
    /// <summary>
    /// What the program tells the library about itself and the place it runs in.
    /// </summary>
    public interface IEnvironmentInformation
    {
        string AppName { get; }

        Version AppVersion { get; }

        bool AllowInsecureHttps { get; }

        bool IsStandAloneApplication { get; }

        bool VerboseLoggingEnabled { get; }
    }
}
