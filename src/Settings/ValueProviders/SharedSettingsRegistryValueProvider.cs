/*
 * Loads three values into SharedSettings and saves them back by reading and rewriting the whole
 * file, so lines with other names survive a save. Empty values are read as null, and null values
 * are left out when writing, so clearing a setting removes its line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SelveNor.Settings.ValueProviders
{
    /// <summary>
    /// Stand-in for the Windows registry key that keeps the user's settings: a text file of
    /// name=value lines, ZendaRex/settings in the user's configuration folder
    /// (Environment.SpecialFolder.ApplicationData).
    /// </summary>
    public class SharedSettingsRegistryValueProvider : ISettingsProviderWorker, ISharedDataProvider
    {
        /// <summary>
        /// These names are matched ordinally, so case and surrounding spaces must match exactly.
        /// </summary>
        private const string BaseUrlName = "BaseUrl";
        private const string UserNameName = "UserName";
        private const string ApiKeyName = "ApiKey";

        /// <summary>
        /// Trace what is loaded; /noinitlogs turns it off.
        /// </summary>
        public static bool GenerateInitLogs { get; set; } = true;

        /// <summary>
        /// DoNotVerify gives the path even when the folder is absent; WriteAll creates it.
        /// </summary>
        public static string SettingsFilePath => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZendaRex", "settings");

        public void Load(SharedSettings settings)
        {
            // A missing file gives an empty dictionary, which sets all three settings to null.
            var values = ReadAll();
            settings.DefaultBaseUrl = Get(values, BaseUrlName);
            settings.UserName = Get(values, UserNameName);
            settings.PersistedApiKey = Get(values, ApiKeyName);
            if (GenerateInitLogs)
            {
                // Only whether a key is stored is traced, never the key itself.
                Trace.TraceInformation("Settings loaded from {0}: server {1}, user {2}, key {3}", SettingsFilePath,
                    settings.DefaultBaseUrl ?? "(none)", settings.UserName ?? "(none)", string.IsNullOrEmpty(settings.PersistedApiKey) ? "not stored" : "stored");
            }
        }

        /// <summary>
        /// Stores the server, the user name and the key in use.
        /// </summary>
        public void Save(SharedSettings settings)
        {
            var values = ReadAll();
            values[BaseUrlName] = settings.DefaultBaseUrl;
            values[UserNameName] = settings.UserName;
            // ResolvedApiKey prefers OnetimeApiKey, so a key given for this run is the one
            // persisted.
            values[ApiKeyName] = settings.ResolvedApiKey;
            WriteAll(values);
        }

        private static string Get(Dictionary<string, string> values, string name)
        {
            return values.TryGetValue(name, out var value) && !string.IsNullOrEmpty(value) ? value : null;
        }

        private static Dictionary<string, string> ReadAll()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            if (File.Exists(SettingsFilePath))
            {
                foreach (var line in File.ReadAllLines(SettingsFilePath))
                {
                    // The split is at the first '=', so "ApiKey=ab=c" gives the value "ab=c".
                    // Lines with no '=', or starting with '=', are skipped. A later line with the
                    // same name wins.
                    var i = line.IndexOf('=');
                    if (i > 0)
                    {
                        // Keys are not trimmed, so "BaseUrl =x" is stored under "BaseUrl " and
                        // never read.
                        values[line.Substring(0, i)] = line.Substring(i + 1);
                    }
                }
            }
            return values;
        }

        private static void WriteAll(Dictionary<string, string> values)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath));
            // Values that are null are left out of the file.
            File.WriteAllLines(SettingsFilePath, values.Where(v => v.Value != null).Select(v => v.Key + "=" + v.Value));
        }
    }
}
