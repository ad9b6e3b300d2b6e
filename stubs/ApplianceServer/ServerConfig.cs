// Stand-in appliance: the config file's shape.
using System.Collections.Generic;

namespace ApplianceServer
{
    public class ServerConfig
    {
        public ServerSettings Settings { get; set; } = new ServerSettings();

        public List<Account> Accounts { get; set; } = new List<Account>();

        public List<FileDropConfig> FileDrops { get; set; } = new List<FileDropConfig>();
    }

    public class ServerSettings
    {
        public string Version { get; set; } = "2.4.0";

        public long MaxFileSize { get; set; }

        public int MaxExpirationDays { get; set; }

        public List<string> BlockedExtensions { get; set; } = new List<string>();

        /// <summary>
        /// 0: the server asks for no chunked uploads.
        /// </summary>
        public long ChunkSize { get; set; }
    }

    public class Account
    {
        public string Email { get; set; }

        public string Password { get; set; }

        public string ApiKey { get; set; }

        public bool Admin { get; set; }
    }

    public class FileDropConfig
    {
        public string Name { get; set; }

        public string Owner { get; set; }
    }
}
