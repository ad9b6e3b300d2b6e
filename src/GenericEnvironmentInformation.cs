using System;

namespace SelveNor
{
    public class GenericEnvironmentInformation : IEnvironmentInformation
    {
        public string AppName { get; set; }

        public Version AppVersion { get; set; }

        /// <summary>
        /// Accept HTTPS certificates that don't validate (/k).
        /// </summary>
        public bool AllowInsecureHttps { get; set; }

        public bool IsStandAloneApplication { get; set; }

        public bool VerboseLoggingEnabled { get; set; }
    }
}
