/*
 * Classifies a single command-line token. Parse splits "/name:value" switches into name and value,
 * and treats any other token as a command word that FromCommand maps to a ParameterMode. The same
 * command constants feed the usage text, and Format applies the current culture to messages.
 * Callers create one parser per argument and call Parse before reading ParameterName,
 * ParameterValue or ParameterMode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace SelveNor
{
    internal class ParameterParser
    {
        private readonly string arg;

        private const string COMMAND_SEND = "send"; // Upload and send file(s)
        private const string COMMAND_FILEDROP = "filedrop"; // Upload to filedrop
        private const string COMMAND_FILELINK = "filelink"; // Create FileLink
        /// <summary>
        /// Accepted by FromCommand but not listed in GetUseHelpString.
        /// </summary>
        private const string COMMAND_FILEDROPAUTH = "filedrop_auth";
        private const string COMMAND_REQUESTFILE = "request_file"; // Create file request
        private const string COMMAND_DOWNLOAD = "download"; // Download files from appliance
        private const string COMMAND_SYNC = "sync"; // Synchronize files
        private const string COMMAND_APIKEY = "retreive_api_key"; // Get API key for user
        private const string COMMAND_HELP = "help";

        public ParameterParser(string argument)
        {
            arg = argument;
        }

        internal static string Format(string format, params object[] parameters)
        {
            return string.Format(CultureInfo.CurrentCulture, format, parameters);
        }
        /// <summary>
        /// Longer command names get fewer tabs before their description, e.g. one after
        /// retreive_api_key against three after send.
        /// </summary>
        public static string GetUseHelpString()
        {
            string strUsage = "";
            strUsage = strUsage + "usage: ZendaRex <command> <args>" + Environment.NewLine;
            strUsage += Environment.NewLine;
            strUsage += "List of commands:" + Environment.NewLine;
            strUsage = strUsage + Format("\t{0}\t\t\tUpload and send file(s)", COMMAND_SEND) + Environment.NewLine;
            strUsage = strUsage + Format("\t{0}\t\tUpload file to filedrop", COMMAND_FILEDROP) + Environment.NewLine;
            strUsage = strUsage + Format("\t{0}\t\tCreate FileLink", COMMAND_FILELINK) + Environment.NewLine;
            strUsage = strUsage + Format("\t{0}\t\tCreate file request", COMMAND_REQUESTFILE) + Environment.NewLine;
            strUsage = strUsage + Format("\t{0}\t\tDownload files from appliance", COMMAND_DOWNLOAD) + Environment.NewLine;
            strUsage = strUsage + Format("\t{0}\t\tSynchronize files", COMMAND_SYNC) + Environment.NewLine;
            strUsage = strUsage + Format("\t{0}\tGet API key for user", COMMAND_APIKEY) + Environment.NewLine;
            strUsage += Environment.NewLine;
            strUsage += "Use ZendaRex help [command] for more information on a specific command.";
            return strUsage;
        }
        /// <summary>
        /// Matching is exact and case-sensitive. "help" sets IsHelp without a worker mode, and
        /// unrecognised text, including "Send", yields the type's default value.
        /// </summary>
        public static ParameterMode FromCommand(string command)
        {
            switch (command)
            {
                case COMMAND_SEND: return new ParameterMode() { WorkerMode = WorkerMode.UploadAndSend };
                case COMMAND_REQUESTFILE: return new ParameterMode() { WorkerMode = WorkerMode.FileRequest };
                case COMMAND_FILEDROP: return new ParameterMode() { WorkerMode = WorkerMode.FileDropAnonymous };
                case COMMAND_FILEDROPAUTH: return new ParameterMode() { WorkerMode = WorkerMode.FileDropAuthenticated };
                case COMMAND_FILELINK: return new ParameterMode() { WorkerMode = WorkerMode.FileLink };
                case COMMAND_DOWNLOAD: return new ParameterMode() { WorkerMode = WorkerMode.Download };
                case COMMAND_SYNC: return new ParameterMode() { WorkerMode = WorkerMode.Sync };
                case COMMAND_APIKEY: return new ParameterMode() { WorkerMode = WorkerMode.GetApiKey };
                case COMMAND_HELP: return new ParameterMode() { IsHelp = true };
                default: return default(ParameterMode);
            }
        }
        public string ParameterName { get; set; }
        public string ParameterValue { get; set; }
        public ParameterMode ParameterMode { get; set; }
        
        /// <summary>
        /// Only the exact strings "on" and "off" convert. Anything else reports a WrongParameters
        /// error through Program.WriteErrorAsync and returns null, so callers must check for null.
        /// </summary>
        public async Task<bool?> ParseBoolValueAsync()
        {
            switch (ParameterValue)
            {
                case "on": return true;
                case "off": return false;
                default:
                    await Program.WriteErrorAsync(string.Format("ERROR {0}: parameter {1} must be 'on' or 'off'", arg, ParameterValue), ErrorCode.WrongParameters);
                    return null;
            }
        }
        public bool Parse()
        {
            // Resets the name so a reused parser starts clean; a non-switch token leaves
            // ParameterName null and ParameterValue as the trimmed token.
            ParameterName = null;
            ParameterValue = arg.Trim();
            // Checks the untrimmed argument, so a leading space makes a switch count as a command.
            // An empty string throws here when indexed.
            if (arg[0] == '/')
            {
                int i = arg.IndexOf(':');
                // Requires at least one character of name before the colon. "/sync:on" gives name
                // "sync" and value "on", while "/:x" has i = 1 and falls to the else branch with
                // name ":x".
                if (i > 1)
                {
                    ParameterName = arg.Substring(1, i - 1).Trim();
                    ParameterValue = arg.Substring(i + 1).Trim();

                }
                else
                {
                    // A bare switch like "/verbose" keeps the whole trimmed token "/verbose" as
                    // ParameterValue.
                    ParameterName = arg.Substring(1);
                }
                // Switches return true without touching ParameterMode.
                return true;
            }
            ParameterMode = FromCommand(ParameterValue);
            return false;
        }
    }
}
