using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace SelveNor.Settings
{
    /// <summary>
    /// The client's settings: the server and credentials, and the limits the server sets.
    /// </summary>
    public class SharedSettings : ISelveNorServiceRequestSettings
    {
        private static readonly Version AnonymousFileDropVersion = new Version(2, 3, 29);
        private static readonly Version CurrentApiVersion = new Version(2, 0);

        public string DefaultBaseUrl { get; set; }

        public string UserName { get; set; }

        /// <summary>
        /// The key given for this run (/api_key); it is used before the stored one.
        /// </summary>
        public string OnetimeApiKey { get; set; }

        /// <summary>
        /// The key kept between runs.
        /// </summary>
        public string PersistedApiKey { get; set; }

        public string ResolvedApiKey => string.IsNullOrEmpty(OnetimeApiKey) ? PersistedApiKey : OnetimeApiKey;

        public bool IsNotUpdateable { get; set; }

        public bool? ValidateRecipientsOverride { get; set; }

        public int DefaultDaysExpiration { get; set; } = 14;

        /// <summary>
        /// The most days an upload may be kept, when the server sets it.
        /// </summary>
        public int? MaxDateExpiration { get; set; }

        public long MaxFileSizeInBytes { get; set; } = long.MaxValue;

        /// <summary>
        /// Extensions without the dot, compared without regard to case.
        /// </summary>
        public string[] BlockedExtensions { get; set; } = Array.Empty<string>();

        public long? ChunkLengthToUpload { get; set; }

        public string ServerVersion { get; set; }

        /// <summary>
        /// A server before the current API (2.0).
        /// </summary>
        public bool IsLegacyVersion => ParsedServerVersion is Version v && v < CurrentApiVersion;

        private Version ParsedServerVersion => Version.TryParse(ServerVersion, out var v) ? v : null;

        /// <summary>
        /// The server's address, or null when none is set or it is no absolute URL.
        /// </summary>
        public Uri ResolveUri()
        {
            return Uri.TryCreate(DefaultBaseUrl, UriKind.Absolute, out var uri) ? uri : null;
        }

        public bool BlockedByExtension(string path)
        {
            var extension = Path.GetExtension(path)?.TrimStart('.');
            return !string.IsNullOrEmpty(extension) && BlockedExtensions != null &&
                BlockedExtensions.Any(e => string.Equals(e.Trim().TrimStart('.'), extension, StringComparison.OrdinalIgnoreCase));
        }

        public bool IsFeatureEnabled(ServerFeature feature)
        {
            switch (feature)
            {
                case ServerFeature.AnonymousFileDrop:
                    return ParsedServerVersion is Version v && v >= AnonymousFileDropVersion;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Takes the limits of a server settings answer (&lt;settings&gt;); elements that are
        /// not there leave their setting as it is.
        /// </summary>
        public void ApplyServerSettings(XElement settings)
        {
            var version = (string)settings.Element("version");
            if (!string.IsNullOrEmpty(version))
            {
                ServerVersion = version;
            }
            var maxFileSize = (long?)settings.Element("max_file_size");
            if (maxFileSize > 0)
            {
                MaxFileSizeInBytes = maxFileSize.Value;
            }
            var maxDays = (int?)settings.Element("max_expiration_days");
            if (maxDays > 0)
            {
                MaxDateExpiration = maxDays;
            }
            var blocked = settings.Element("blocked_extensions");
            if (blocked != null)
            {
                BlockedExtensions = blocked.Value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            }
            var chunkSize = (long?)settings.Element("chunk_size");
            if (chunkSize > 0)
            {
                ChunkLengthToUpload = chunkSize;
            }
        }
    }
}
