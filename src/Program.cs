/*
 * Console entry point that turns command-line tokens into settings on one Worker, checks them
 * against the chosen mode, runs the selected operation and maps failures to process exit codes.
 * Main wraps Main2Async and shuts the ClassFactory down in a finally block. Main2Async bootstraps
 * the factory, fills in the shared environment information, reorders the arguments with SortArgs
 * and then takes them from a queue one token at a time. Mode commands and switches share that
 * queue, so order matters: many switches test the mode set by earlier tokens. Errors are reported
 * through WriteErrorAsync, which prints the message and either exits the process or, in
 * TestDebugMode, only records the exit code so the caller's return ends the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using SelveNor.FileSystem;
using SelveNor.Fta;
using SelveNor.Services;
using SelveNor.Services.XmlServices;
using SelveNor.Settings;
using SelveNor.Settings.ValueProviders;

namespace SelveNor
{
    /// <summary>
    /// Static host for the command-line flow. The only state it keeps between calls is
    /// TestDebugMode, which decides whether an error ends the process at once or only sets
    /// Environment.ExitCode.
    /// </summary>
    internal class Program
    {
        #region Main method

        /// <summary>
        /// Returns Environment.ExitCode. That value is set by WriteErrorAsync only when
        /// TestDebugMode is on; otherwise WriteErrorAsync calls Environment.Exit itself. In that
        /// case the process ends before this method can return.
        /// </summary>
        private static async Task<int> Main(string[] args)
        {
            // Set before any other work so that errors raised while bootstrapping or parsing also
            // keep the process alive. The null-conditional call makes a null args array count as
            // "not in test debug mode" instead of throwing here.
            TestDebugMode = args?.Contains("/testdebug") == true;
            try
            {
                await Main2Async(args);
            }
            finally
            {
                // Runs whether Main2Async completes or throws, so factory-owned resources are
                // released on normal completion and on an unhandled exception.
                ClassFactory.Shutdown();
            }

            return Environment.ExitCode;
        }

        /// <summary>
        /// Thin wrapper so the rest of this class formats messages through ParameterParser.Format,
        /// the same formatter the parser uses, rather than string.Format.
        /// </summary>
        internal static string Format(string format, params object[] parameters)
        {
            return ParameterParser.Format(format, parameters);
        }

        #endregion

        /// <summary>
        /// Prepares the factory for this console run and starts tracing. The returned handle must
        /// be disposed to stop tracing, which is why Main2Async wraps the whole argument-processing
        /// block in a using statement on it.
        /// </summary>
        private static IDisposable InitializeClassFactory(CoreLogic logic)
        {
            // The initializer runs for each IFileContentDownloader the factory creates and allows
            // it to read from the local file system. It has to be registered before any downloader
            // is created, so this happens before argument processing.
            logic.Factory.RegisterInitializer<IFileContentDownloader>(
                (c, a) => 
                {
                    a.AllowLocalFileSystem = true;
                });

            // Tracing starts after the initializer is registered, and the handle goes back to the
            // caller, which owns its lifetime.
            return logic.TracingModule.StartTracing(null);
        }

        // Keeps only the first /url and moves it ahead of an /api_key that precedes it.
        private static IEnumerable<string> SortArgs(string[] args)
        {
            // Index of the first /url: token kept, or -1 while none has been seen. Only its sign
            // is tested afterwards; it decides whether a later /url: is a duplicate.
            var urlIndex = -1;
            // Index of the most recent /api_key: token seen so far. A /url: that comes later is
            // swapped into this slot. Example: ["/api_key:K", "/url:U", "/url:V"] becomes
            // ["/url:U", "/api_key:K"].
            var apiKeyIndex = -1;

            // Works on a copy, so the caller's args array keeps its original order. Main2Async
            // still scans the original array for /noload and /c:v.
            var list = args.ToList();
            for (var i = 0; i < list.Count; i++)
            {
                var arg = list[i];
                if (arg.StartsWith("/url:", StringComparison.OrdinalIgnoreCase))
                {
                    // Every /url: after the first is removed. The index is stepped back so that
                    // the token which slides into position i is checked on the next pass.
                    if (urlIndex >= 0)
                    {
                        list.RemoveAt(i);
                        i--;
                        continue;
                    }

                    urlIndex = i;
                    // if api key is /api_key:, swap it with /url:
                    if (apiKeyIndex >= 0)
                    {
                        // The swap puts /url: where the last earlier /api_key: stood and moves
                        // that /api_key: forward. An /api_key: that appears after the /url: is
                        // left where it is.
                        list[i] = list[apiKeyIndex];
                        list[apiKeyIndex] = arg;
                    }
                }
                else if (arg.StartsWith("/api_key:", StringComparison.OrdinalIgnoreCase))
                {
                    apiKeyIndex = i;
                }
            }

            return list;
        }

        /// <summary>
        /// Runs the whole command: bootstrap, argument parsing, validation for the chosen mode,
        /// execution, and mapping of any exception to an exit code. Early error returns leave
        /// through WriteErrorAsync. If no operation was done and no error ended the run, a welcome
        /// line and the help hint are printed as a WrongParameters error at the end.
        /// </summary>
        private static async Task Main2Async(string[] args)
        {
            // Holds an exception caught by one of the three handlers below so it can be reported
            // after the try block, in one place.
            Exception exception = null;

            // Set once something has been reported or run: help, a completed operation or a
            // reported exception. If it stays false, the generic welcome and help hint are written
            // at the end.
            var operationDone = false;
            try
            {
                // Checked against the raw args before bootstrapping, because the flag has to be
                // off before the settings provider can write its init logs. The same token is
                // ignored later inside the parsing loop.
                if (args.Contains("/noinitlogs"))
                {
                    SharedSettingsRegistryValueProvider.GenerateInitLogs = false;
                }

                CliBootstrapSupport.Instance.Register("cli", new CliBootstrapper());
                // The "cli" bootstrapper is registered first so that GetBootstrapper, which is
                // given the arguments, can return it when ClassFactory.Bootstrap runs.
                ClassFactory.Bootstrap(CliBootstrapSupport.Instance.GetBootstrapper(args));

                // CoreLogic is built over the same factory instance. Its Factory, TracingModule
                // and EmailParser are used below.
                var logic = new CoreLogic(ClassFactory.Instance);
                using (InitializeClassFactory(logic))
                {

                    #region Process Arguments
                    
                    // Uses the factory's environment policy when it is a
                    // GenericEnvironmentInformation and falls back to a new one otherwise. Because
                    // the same object is stored in Utils.EnvironmentInfo, later changes such as /k
                    // setting AllowInsecureHttps are seen through that global.
                    var envInfo = ClassFactory.Instance.CreatePolicy<IEnvironmentInformation>() as
                        GenericEnvironmentInformation ?? new GenericEnvironmentInformation();

                    envInfo.AppName = "ZendaRex";
                    envInfo.AppVersion = typeof(Program).Assembly.GetName().Version;
                    envInfo.AllowInsecureHttps = false;
                    Utils.EnvironmentInfo = envInfo;

                    // we are building this for non-GPO platform so tell EnvironmentInfo
                    envInfo.IsStandAloneApplication = true;

                    // With no arguments the whole parsing and work block is skipped. operationDone
                    // then stays false and the run ends with the welcome line and help hint.
                    if (args != null && args.Length >= 1)
                    {
                        // Tells an empty file list that came from an existing but empty /folder
                        // apart from one where no source was given at all. The two cases produce
                        // different errors after parsing.
                        var folderSpecified = false;

                        // Set only by /url when the mode is already FileDropAnonymous. Validation
                        // later requires it to be non-null in that mode.
                        Uri fileDropAnonUrl = null;

                        var factory = ClassFactory.Instance;
                        // The worker collects all parsed options and performs the operation. It is
                        // disposed when this block ends.
                        using var worker = ClassFactory.Instance.CreatePolicy<Worker>();
                        // Default expiry offset taken from the settings' DefaultDaysExpiration.
                        // /days replaces it and /expires resets it to zero; it is added to
                        // ExpiresAt once, after all arguments are parsed.
                        TimeSpan tsAdd = TimeSpan.FromDays(worker.Settings.DefaultDaysExpiration);

                        // we need settings provider in case we need to logon (for API key)
                        if (args.Any(a => string.Equals(a, "/noload", StringComparison.OrdinalIgnoreCase)))
                        {
                            var settings = factory.CreatePolicy<SharedSettings>();
                            worker.SetStaticProvider(settings);
                            factory.Register<ISettingsProvider>(worker.SettingsProvider);
                            factory.Register<ISelveNorServiceRequestSettings>(settings);
                        }

                        // by default, validate recipients and show verbose output
                        worker.Settings.ValidateRecipientsOverride = true;
                        // These defaults are set before the loop, so any matching switch in the
                        // arguments overrides them.
                        worker.Mode = ConsoleOutputMode.NormalVerbose;

                        // Collects message options from /nosend, /secure, /expires and
                        // /expires_after_downloads. It is handed to the worker only when a real
                        // operation runs.
                        var sendMessageOptions = new SendMessageOptions
                        {
                            NotifyRecipients = NotifyRecipientMode.NotifyAllRecipients,
                        };
                        // Stays NoCheck unless /u, /p, /api_key, /interactive_logon or /url
                        // changes it.
                        worker.NeedCheckCredentials = CheckCredentialsMode.NoCheck; // default is do not check
                        worker.DeleteAfterUpload = false;

                        // Expiry starts at the current local time. After parsing, tsAdd is added
                        // to it, so by default the message expires DefaultDaysExpiration days from
                        // now.
                        sendMessageOptions.ExpiresAt = DateTime.Now;
                        // Live reference to the worker's file list. /a, the FileLink one-file rule
                        // and the empty-files check read it after /f, /folder and /r have added
                        // entries through AddFile.
                        var files = worker.Files;

                        // Kept outside the worker so the FileDropAuthenticated check after parsing
                        // can confirm a key was given before copying it into OnetimeApiKey.
                        string fileDropKey = null;
                        worker.GetApiKeyParameter = null;
                        // The queue lets the help command peek at the next token without consuming
                        // it. SortArgs has already dropped duplicate /url: tokens and moved the
                        // first one ahead of an earlier /api_key:.
                        var qArgs = new Queue<string>(SortArgs(args));
                        // Scanning the raw args before the loop turns on extended verbosity before
                        // any token is processed, so verbose output written while parsing, such as
                        // the /uploadmode messages, is shown even when /c:v comes later. Only the
                        // exact token /c:v matches here; /c:verbose takes effect only when the
                        // loop reaches it.
                        if (args.Any(a => string.Equals(a, "/c:v", StringComparison.OrdinalIgnoreCase)))
                        {
                            worker.Mode = ConsoleOutputMode.ExtendedVerbose;
                        }
                        // Each pass consumes one token. Any error inside returns from the method,
                        // so parsing stops at the first bad token.
                        while (qArgs.Count > 0)
                        {
                            var arg = qArgs.Dequeue();
                            if (string.IsNullOrEmpty(arg))
                                continue;

                            var parser = new ParameterParser(arg);
                            // Parse returns false for a command token. Commands carry their
                            // meaning in ParameterMode; switches carry it in ParameterName and
                            // ParameterValue.
                            var isCommand = !parser.Parse();

                            var name = parser.ParameterName;
                            var value = parser.ParameterValue;
                            if (isCommand)
                            {
                                var mode = parser.ParameterMode;
                                // A command that names a mode replaces WorkerMode at once.
                                // Switches checked later see the new mode, which is why a mode
                                // command must come before switches such as /syncmode or
                                // /download_password.
                                if (mode.WorkerMode != null)
                                {
                                    worker.WorkerMode = mode.WorkerMode.Value;
                                }
                                else
                                {
                                    if (mode.IsHelp)
                                    {
                                        worker.WorkerMode = WorkerMode.None;
                                        // Peeks instead of dequeuing so the token after the help
                                        // command is only used as a topic. Nothing after the help
                                        // command is parsed, because the loop breaks below.
                                        string peek = qArgs.Count > 0 ? qArgs.Peek() : null;
                                        var helpParser = ParameterParser.FromCommand(peek);
                                        // A token that follows and does not map to a mode is
                                        // reported as an unknown help topic. When there is no
                                        // following token, or it maps to a mode, usage is printed
                                        // for helpParser.WorkerMode.
                                        if (!string.IsNullOrEmpty(peek) && helpParser.WorkerMode == null)
                                        {
                                            await WriteErrorAsync(Format("Unknown parameter for Help command: {0}. {1}", peek, ParameterParser.GetUseHelpString()),
                                                ErrorCode.WrongParameters);
                                        }
                                        else
                                        {
                                            await UsageAsync(helpParser.WorkerMode);
                                        }
                                        operationDone = true;
                                        // Leaves the parsing loop, not the method. UsageAsync and
                                        // WriteErrorAsync both end in WriteErrorAsync, so outside
                                        // TestDebugMode the process has already exited by this
                                        // point.
                                        break;
                                    }

                                    // A command token that neither sets a mode nor asks for help
                                    // is rejected.
                                    await WriteErrorAsync(Format("ERROR {0}: unknown command", value), ErrorCode.WrongParameters);
                                    return;
                                }
                            }

                                // switch
                                if (name != null)
                                {
                                    // Tokens for which the parser gives no name skip the switch
                                    // dispatch. A name that is present but empty is always
                                    // rejected with "no value specified".
                                    if (name != "save" ||
                                        name != "sync")
                                    {
                                        if (string.IsNullOrEmpty(name))
                                        {
                                            await WriteErrorAsync(Format("ERROR {0}: no value specified", arg), ErrorCode.WrongParameters);
                                            return;
                                        }
                                    }

                                // Names are lowercased with the invariant culture before matching,
                                // so /URL: and /url: reach the same case.
                                switch (name.ToLowerInvariant())
                                {
                                    // /noinitlogs and /noload took effect before the loop. Here
                                    // they only need to be accepted so they are not reported as
                                    // unknown parameters.
                                    case "noinitlogs":
                                        break;

                                    case "noload":
                                        break;

                                    case "sync":
                                        break;

                                    // /r refers to an attachment already on the server by its ID.
                                    // It adds a FileData with no source path, so it counts toward
                                    // the file totals checked after parsing.
                                    case "r":
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            await WriteErrorAsync(string.Format("ERROR: attachmentID not specified with '{0}' ", arg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        var attachmentByIdFileData = new FileData
                                        {
                                            AttachmentID = value,
                                        };
                                        worker.AddFile(attachmentByIdFileData);
                                        break;

                                    // Valid only after the sync command has set Sync mode. Only
                                    // the first letter of the value, or the first two for share
                                    // operations, is read, case-insensitively.
                                    case "syncmode":
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: you need to specify value", arg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        if (worker.WorkerMode != WorkerMode.Sync)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        // Example: "upload" and "u" both give Upload, and "both"
                                        // gives UploadOrDownload.
                                        switch (char.ToLowerInvariant(value[0]))
                                        {
                                            case 'u':
                                                worker.SyncMode = SyncMode.Upload;
                                                break;
                                            case 'd':
                                                worker.SyncMode = SyncMode.Download;
                                                break;
                                            case 'b':
                                                worker.SyncMode = SyncMode.UploadOrDownload;
                                                break;
                                            // Values of two or more letters starting with 's'
                                            // select a share operation instead of a transfer
                                            // direction: "sc" Create, "sd" Delete, "sp" Purge. A
                                            // second letter outside those three leaves both
                                            // SyncMode and SyncShareOperation unchanged. A bare
                                            // "s" fails the when clause and falls to the
                                            // wrong-parameter error.
                                            case 's' when value.Length > 1:
                                                switch (char.ToLowerInvariant(value[1]))
                                                {
                                                    case 'c' :
                                                        worker.SyncShareOperation = SyncShareOperation.Create;
                                                        break;
                                                    case 'd' :
                                                        worker.SyncShareOperation = SyncShareOperation.Delete;
                                                        break;
                                                    case 'p' :
                                                        worker.SyncShareOperation = SyncShareOperation.Purge;
                                                        break;
                                                }
                                                break;
                                            default:
                                                await WriteErrorAsync(string.Format("ERROR {0}: wrong parameter", arg), ErrorCode.WrongParameters);
                                                return;
                                        }
                                        break;

                                    // A share operation chosen earlier with /syncmode:s… allows an
                                    // empty target. Otherwise a value is required. This is why
                                    // /syncmode has to come before /synctarget for share
                                    // operations.
                                    case "synctarget":
                                        if (worker.WorkerMode != WorkerMode.Sync)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        if (worker.SyncShareOperation == SyncShareOperation.None && string.IsNullOrEmpty(value))
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: you need to specify value", arg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.SyncTarget = value;
                                        break;

                                    case "connectivitytest" :
                                        worker.ConnectivityTest = true;
                                        break;


                                    // Needs a non-empty value and Sync mode. The share name is
                                    // required after parsing for every Sync run.
                                    case "syncshare":
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: you need to specify value", arg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        if (worker.WorkerMode != WorkerMode.Sync)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.SyncShare = value;
                                        break;

                                    // The value is compared case-sensitively, so "on" is accepted
                                    // while "On" goes to the wrong-parameter error.
                                    case "syncincremental":
                                        switch (value)
                                        {
                                            case "on":
                                            case "use":
                                            case "yes":
                                                worker.SyncIncremental = UseIncrementalSync.Yes;
                                                break;
                                            case "off":
                                            case "no":
                                                worker.SyncIncremental = UseIncrementalSync.No;
                                                break;
                                            case "only":
                                                worker.SyncIncremental = UseIncrementalSync.Only;
                                                break;
                                            default:
                                                await WriteErrorAsync(string.Format("ERROR {0}: wrong parameter", arg), ErrorCode.WrongParameters);
                                                return;
                                        }
                                        break;

                                    // /w and /w- set the same flag, so the last one given wins.
                                    case "w":
                                        worker.WaitForAttachments = true;
                                        break;

                                    case "w-":
                                        worker.WaitForAttachments = false;
                                        break;

                                    // An empty value is ignored, and a first letter outside s, n,
                                    // v, a and m leaves the current mode unchanged. Example:
                                    // /c:silent and /c:s both select Silent.
                                    case "c":  // Console output type.
                                        if (string.IsNullOrEmpty(value))
                                            break;

                                        switch (char.ToLowerInvariant(value[0]))
                                        {
                                            case 's':
                                                worker.Mode = ConsoleOutputMode.Silent;
                                                break;
                                            case 'n':
                                                worker.Mode = ConsoleOutputMode.NormalVerbose;
                                                break;
                                            case 'v':
                                                worker.Mode = ConsoleOutputMode.ExtendedVerbose;
                                                break;
                                            case 'a':
                                                worker.Mode = ConsoleOutputMode.AttachmentIdOnly;
                                                break;
                                            case 'm':
                                                worker.Mode = ConsoleOutputMode.MessageOnly;
                                                break;
                                        }

                                        break;

                                    // Sets a flag only. These flags take effect when the worker
                                    // runs the download.
                                    case "downloadOverwrite":
                                    case "downloadoverwrite":
                                        worker.DownloadOverwrite = true;
                                        break;

                                    case "downloadDelete":
                                    case "downloaddelete":
                                        worker.DownloadDelete = true;
                                        break;

                                        case "downloadAppendMessageId":
                                        case "downloadappendmessageid":
                                            worker.DownloadAppendMessageId = true;
                                            break;

                                        case "maxFolderLength":
                                    case "maxfolderlength":
                                        // NumberStyles.None rejects signs and spaces.
                                        if (int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var length) && length >= 5 &&
                                            length <= 250)
                                        {
                                            // Accepted range is 5 to 250 inclusive. "4", "251" and
                                            // anything that is not bare digits all produce the
                                            // same error.
                                            worker.DownloadMaxFolderLength = length;
                                        }
                                        else
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: you need to specify integer value between 5 and 250 inclusive", arg), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        break;

                                    // Choosing a download folder turns the default UploadAndSend
                                    // mode into Download. It is also accepted when the mode is
                                    // already Download, and rejected in every other mode.
                                    case "downloadTo":
                                    case "downloadto":
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: you need to specify value", arg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.DownloadLocation = value;
                                        if (worker.WorkerMode == WorkerMode.UploadAndSend)
                                        {
                                            // make sure workermode is download
                                            worker.WorkerMode = WorkerMode.Download;
                                            break;
                                        }

                                        // A repeated /downloadTo in Download mode only replaces
                                        // the folder.
                                        if (worker.WorkerMode == WorkerMode.Download)
                                        {
                                            break;
                                        }

                                        await WriteErrorAsync(string.Format("ERROR {0}: you can only specify /n or /downloadTo switch and not both", arg), ErrorCode.WrongParameters);
                                        return;

                                    // Only in UploadAndSend or FileRequest mode. For
                                    // UploadAndSend, NoSend also lifts the rule after parsing that
                                    // at least one recipient must be given.
                                    case "n":
                                        if (worker.WorkerMode == WorkerMode.UploadAndSend || worker.WorkerMode == WorkerMode.FileRequest)
                                        {
                                            worker.NoSend = true;
                                        }
                                        else
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }

                                        break;
                                    // Unlike /n, this keeps the send but sets recipient
                                    // notification to DoNotNotifyRecipients, and only in
                                    // UploadAndSend mode.
                                    case "nosend":
                                        if (worker.WorkerMode == WorkerMode.UploadAndSend)
                                        {
                                            sendMessageOptions.NotifyRecipients = NotifyRecipientMode.DoNotNotifyRecipients;
                                        }
                                        else
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }

                                        break;

                                    // Changes the shared environment object, which is also stored
                                    // in Utils.EnvironmentInfo, so the setting reaches later HTTPS
                                    // calls without being passed along explicitly.
                                    case "k":
                                        envInfo.AllowInsecureHttps = true;
                                        break;

                                    // This and the next two FileLink switches require the FileLink
                                    // mode to have been set by an earlier command token.
                                    case "download_password":
                                        if (worker.WorkerMode != WorkerMode.FileLink)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.FileLinkParameters.Password = value;
                                        break;

                                    case "require_authentication":
                                        if (worker.WorkerMode != WorkerMode.FileLink)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        // ParseBoolValueAsync reads the switch value as a boolean.
                                        // A null result ends the run here without a further
                                        // message from this method.
                                        worker.FileLinkParameters.RequireAuthentication =  await parser.ParseBoolValueAsync();
                                        if (worker.FileLinkParameters.RequireAuthentication == null)
                                            return;
                                        break;

                                    case "download_receipt":
                                        if (worker.WorkerMode != WorkerMode.FileLink)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR {0}: parameter not compatible with mode {1}",
                                                arg,
                                                worker.WorkerMode), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.FileLinkParameters.RequestDownloadReceipt = await parser.ParseBoolValueAsync();
                                        if (worker.FileLinkParameters.RequestDownloadReceipt == null)
                                            return;
                                        break;

                                    case "validate_recipients":

                                        // Unlike the FileLink boolean switches this one is allowed
                                        // in any mode. It overrides the true default set before
                                        // the loop.
                                        worker.Settings.ValidateRecipientsOverride = await parser.ParseBoolValueAsync();
                                        if (worker.Settings.ValidateRecipientsOverride == null)
                                            return;
                                        break;

                                    // /u and /p both switch credential checking to Logon. A later
                                    // /api_key, /interactive_logon or /filedrop_key mode change
                                    // can replace that choice.
                                    case "u":
                                        worker.Settings.UserName = value;
                                        worker.NeedCheckCredentials = CheckCredentialsMode.Logon;
                                        break;

                                    case "p":
                                        worker.LoginWithPassword = value;
                                        worker.NeedCheckCredentials = CheckCredentialsMode.Logon;
                                        break;

                                    // Clears the chunk size. /nochunk and /chunk both write
                                    // ChunkLength, so the last one given wins.
                                    case "nochunk":
                                        worker.ChunkLength = null;
                                        break;

                                    case "chunk":
                                        // The value is in kilobytes and must be a positive
                                        // integer. Example: /chunk:1024 gives ChunkLength 1024 *
                                        // 1024 = 1,048,576 bytes, while /chunk:0 or /chunk:abc is
                                        // rejected.
                                        if (!long.TryParse(value, out var chunkLength) || chunkLength <= 0)
                                        {
                                            await WriteErrorAsync(string.Format(@"ERROR {1}: value '{0}' is not a valid option for /chunk switch; you need to specify size of chunk in Kb, like /chunk:1024 for chunk upload of 1024",
                                                value, arg), ErrorCode.WrongParameters);
                                            return;
                                        }

                                        // convert to bytes
                                        worker.ChunkLength = chunkLength * 1024;
                                        break;

                                    // Clears NoSave. FileDropAuthenticated validation sets NoSave
                                    // back to true whatever was given here.
                                    case "save":
                                        worker.NoSave = false;
                                        break;

                                    // Allowed only while the mode is UploadAndSend or already
                                    // GetApiKey, and needs a non-empty user value. It then
                                    // switches the mode, so a later mode-dependent switch sees
                                    // GetApiKey.
                                    case "getapikey":
                                        if (worker.WorkerMode != WorkerMode.UploadAndSend && worker.WorkerMode != WorkerMode.GetApiKey)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR: {0} is incompatible with mode {1}", name, worker.WorkerMode),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        if (string.IsNullOrEmpty(value))
                                        {
                                            await WriteErrorAsync(string.Format("ERROR: specify non-empty value for {0}", name), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.GetApiKeyParameter = value;
                                        worker.WorkerMode = WorkerMode.GetApiKey;
                                        break;

                                    case "toleratereadsettingsfailure":
                                        worker.TolerateReadSettingsFailure = true;
                                        break;

                                    // A null value makes value?.ToUpperInvariant() null, which
                                    // falls to the default branch and prints usage.
                                    case "uploadmode" :
                                        switch (value?.ToUpperInvariant())
                                        {
                                            case "MULTIPART" :
                                                // Registers the chosen upload implementation on the
                                                // shared factory before any upload starts. The
                                                // worker later runs against a clone of this factory.
                                                factory.Register<IUploadInterface, MultipartUploadInterface>();
                                                await worker.WriteVerboseAsync("Using multipart upload interface");
                                                break;
                                            case "BINARY" :
                                                factory.Register<IUploadInterface, BinaryUploadInterface>();
                                                await worker.WriteVerboseAsync("Using binary upload interface");
                                                break;
                                            // Registers nothing. In verbose mode it creates the
                                            // currently registered IUploadInterface only to report
                                            // its type name with the "UploadInterface" suffix
                                            // removed, e.g. "Binary".
                                            case "DEFAULT" :
                                                if (worker.IsVerbose)
                                                    await worker.WriteVerboseAsync("Using default upload interface: {0}. Typically it's Binary. Check " +
                                                                                   "documentation on policies which affect the default selection.",
                                                        factory.CreatePolicy<IUploadInterface>().GetType().Name.Replace(
                                                            "UploadInterface", ""));
                                                break;
                                            default :
                                                await UsageAsync(null);
                                                return;
                                        }
                                        break;

                                    // Switches UploadAndSend to FileRequest. Validation after
                                    // parsing then needs exactly one /to address and a subject,
                                    // but no files.
                                    case "filerequest":
                                        if (worker.WorkerMode != WorkerMode.UploadAndSend && worker.WorkerMode != WorkerMode.FileRequest)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR: {0} is incompatible with mode {1}", name, worker.WorkerMode),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.WorkerMode = WorkerMode.FileRequest;
                                        break;

                                    // The key is stored before the mode check, but an incompatible
                                    // mode returns at once. It is copied into OnetimeApiKey only
                                    // during validation after parsing.
                                    case "filedrop_key":
                                        fileDropKey = value;
                                        if (worker.WorkerMode != WorkerMode.UploadAndSend &&
                                            worker.WorkerMode != WorkerMode.FileDropAuthenticated)
                                        {
                                            await WriteErrorAsync(string.Format("ERROR: {0} is incompatible with mode {1}", name, worker.WorkerMode),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }
                                        worker.WorkerMode = WorkerMode.FileDropAuthenticated;
                                        break;

                                    // Puts the key straight into the settings and selects
                                    // InitWithKey credential checking. Validation later requires
                                    // ResolvedApiKey to be non-empty.
                                    case "api_key":
                                        worker.Settings.OnetimeApiKey = value;
                                        worker.NeedCheckCredentials = CheckCredentialsMode.InitWithKey;
                                        break;
                                    case "interactive_logon":
                                        worker.NeedCheckCredentials = CheckCredentialsMode.InteractiveLogon;
                                        break;

                                    case "url":
                                        if (!value.EndsWith('/'))
                                            value += "/";
                                        worker.Settings.DefaultBaseUrl = value;
                                        // In anonymous FileDrop mode the value must parse as an
                                        // absolute URI, and that URI is kept for the FileDrop info
                                        // request. The filedrop command therefore has to come
                                        // before /url, or validation later reports that /url is
                                        // missing.
                                        if (worker.WorkerMode == WorkerMode.FileDropAnonymous)
                                        {
                                            if (!Uri.TryCreate(value, UriKind.Absolute, out fileDropAnonUrl))
                                            {
                                                await WriteErrorAsync(Format("ERROR: '{0}' is not a valid url", value), ErrorCode.AuthenticationFailed);
                                                return;
                                            }
                                        }
                                        else if (worker.NeedCheckCredentials == CheckCredentialsMode.NoCheck)
                                        {
                                            worker.NeedCheckCredentials = CheckCredentialsMode.InitWithKey;
                                        }

                                        break;

                                    // /secure and /download_permission are aliases. Their value is
                                    // matched case-insensitively against the five SecureOption
                                    // names.
                                    case "secure":
                                    case "download_permission":
                                        switch (value.ToLowerInvariant())
                                        {
                                            case "anyauthenticated":
                                                sendMessageOptions.SecureOption = SecureOption.AnyAuthenticated;
                                                break;
                                            case "anyone":
                                                sendMessageOptions.SecureOption = SecureOption.Anyone;
                                                break;
                                            case "selectedandlocal":
                                                sendMessageOptions.SecureOption = SecureOption.SelectedAndLocal;
                                                break;
                                            case "selectedonly":
                                                sendMessageOptions.SecureOption = SecureOption.SelectedOnly;
                                                break;
                                            case "selectedanddomain":
                                                sendMessageOptions.SecureOption = SecureOption.SelectedAndDomain;
                                                break;
                                            default:
                                                await WriteErrorAsync(string.Format(
                                                        @"ERROR {1}: value '{0}' is not a valid option for /secure switch",
                                                        value, arg), ErrorCode.WrongParameters);
                                                return;
                                        }

                                        break;

                                    // Only a six-character value is tried. It splits as 2000+YY,
                                    // MM, DD. Any parse or range failure, such as a month of 13,
                                    // is caught and leaves date null, which is reported below as a
                                    // format error.
                                    case "expires":
                                        DateTime? date = null;
                                        if (value.Length == 6)
                                            {
                                            try
                                            {
                                                date = new DateTime(2000 + int.Parse(value.Substring(0, 2)), int.Parse(value.Substring(2, 2)),
                                                    int.Parse(value.Substring(4)));
                                            }
                                            catch (Exception)
                                            {
                                                // asume error
                                            }
                                        }

                                            
                                        if (date == null)
                                        {
                                            await WriteErrorAsync(
                                                string.Format(@"ERROR {1}: value '{0}' is not a date in YYMMDD format", value,
                                                    arg), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        // reset
                                        sendMessageOptions.ExpiresAt = date.Value;
                                        // With tsAdd zeroed, an /expires date is used as given. A
                                        // /days switch after /expires still adds its days to this
                                        // date, while a /days switch before it is cancelled by
                                        // this line.
                                        tsAdd = TimeSpan.Zero;
                                        break;

                                    // Must be a positive integer and is passed on unchanged.
                                    case "expires_after_downloads":
                                        if (!int.TryParse(value, out var expiresAfterDownloads) || expiresAfterDownloads <= 0)
                                        {
                                            await WriteErrorAsync(
                                                string.Format(@"ERROR {1}: value '{0}' is not a positive number", value,
                                                    arg), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        sendMessageOptions.ExpiresAfterDownloads = expiresAfterDownloads;
                                        break;

                                    // Zero is allowed and means the message expires at the moment
                                    // the run computes ExpiresAt. Negative or non-numeric values
                                    // are rejected.
                                    case "days":
                                        if (!int.TryParse(value, out var addDays) || addDays < 0)
                                        {
                                            await WriteErrorAsync(
                                                string.Format(@"ERROR {1}: value '{0}' is not a non-negative number", value,
                                                    arg), ErrorCode.WrongParameters);
                                            return;
                                        }
                                        tsAdd = TimeSpan.FromDays(addDays);
                                        break;

                                    // The path is split into a folder and a file-name pattern, so
                                    // wildcards in the file part are expanded. Example:
                                    // "logs\*.txt" searches folder "logs" for "*.txt", and
                                    // "report.pdf" searches "." for "report.pdf".
                                    case "f":
                                        var dir = Path.GetDirectoryName(value);
                                        var fileNamePattern = Path.GetFileName(value);

                                        if (string.IsNullOrEmpty(dir))
                                            dir = ".";
                                        // Only the named folder is searched, not its subfolders.
                                        // If the folder itself is missing, Directory.GetFiles
                                        // throws, and the outer handler reports that as a
                                        // RuntimeError.
                                        var filenames = Directory.GetFiles(dir, fileNamePattern, SearchOption.TopDirectoryOnly);
                                        if (filenames.Length == 0)
                                        {
                                            await WriteErrorAsync(
                                                string.Format(@"ERROR {1}: file '{0}' not found", value, arg), ErrorCode.FileNotFound);
                                            return;
                                        }

                                        // Every match becomes its own FileData, so a later /a
                                        // applies only to the last file matched.
                                        foreach (var filename in filenames)
                                        {
                                            var fd = new FileData
                                            {
                                                SourceFilePath = filename,
                                            };
                                            worker.AddFile(fd);
                                        }

                                        break;

                                    // The download filter applies only in Download mode, so
                                    // /downloadTo or a download command must come first.
                                    // /sent_in_the_last and /sent_after exclude each other through
                                    // the shared DownloadMessageRequestFilter.
                                    case "sent_in_the_last":
                                        if (worker.WorkerMode != WorkerMode.Download)
                                        {
                                            await WriteErrorAsync(string.Format(
                                                    "ERROR: {0} is incompatible with mode {1}; mode must be Download", name, worker.WorkerMode),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        if (worker.DownloadMessageRequestFilter.HasValue)
                                        {
                                            await WriteErrorAsync(string.Format(
                                                    "ERROR: {0} cannot be specified as download filter parameter has already been set. Use either sent_in_the_last OR sent_after, not both",
                                                    name),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        // Hours must be a positive integer. Example:
                                        // /sent_in_the_last:24 sets LastHours to 24.
                                        if (string.IsNullOrEmpty(value) || !int.TryParse(value, out var lastHours) || lastHours <= 0)
                                        {
                                            await WriteErrorAsync(string.Format(
                                                    "ERROR: {0} must be positive integer, cannot parse '{1}' as positive integer", name, value),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        worker.DownloadMessageRequestFilter = new MessageRequestFilter {LastHours = lastHours};
                                        break;

                                    case "sent_after":
                                        if (worker.WorkerMode != WorkerMode.Download)
                                        {
                                            await WriteErrorAsync(string.Format(
                                                    "ERROR: {0} is incompatible with mode {1}; mode must be Download", name, worker.WorkerMode),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        if (worker.DownloadMessageRequestFilter.HasValue)
                                        {
                                            await WriteErrorAsync(string.Format(
                                                    "ERROR: {0} cannot be specified as download filter parameter has already been set. Use either sent_in_the_last OR sent_after, not both",
                                                    name),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        DateTime? sinceDate = null;
                                        string exMsg = null;

                                        // Needs exactly eight characters, read as YYYY, MM, DD
                                        // with the invariant culture. Any failure message is kept
                                        // in exMsg and appended to the error, so an invalid month
                                        // reports the framework's reason.
                                        if ((value ?? "").Length == 8)
                                        {
                                            try
                                            {
                                                sinceDate = new DateTime(int.Parse(value.Substring(0, 4), CultureInfo.InvariantCulture),
                                                    int.Parse(value.Substring(4, 2), CultureInfo.InvariantCulture),
                                                    int.Parse(value.Substring(6), CultureInfo.InvariantCulture));
                                            }
                                            catch (Exception x)
                                            {
                                                exMsg = x.Message;
                                            }
                                        }
                                        else
                                        {
                                            exMsg = "Value must have 8 digits exactly";
                                        }

                                        if (sinceDate == null)
                                        {
                                            await WriteErrorAsync(string.Format(CultureInfo.CurrentCulture,
                                                    "ERROR: {1} is not valid value for {0}; expected date in YYYYMMDD format. {2}", name, value,
                                                    exMsg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        worker.DownloadMessageRequestFilter = new MessageRequestFilter {SinceDate = sinceDate};
                                        break;

                                    // An alias renames the last file added and needs at least one
                                    // earlier /f, /folder or /r. Each file can take only one
                                    // alias.
                                    case "a":
                                        if (files.Count == 0)
                                        {
                                            await WriteErrorAsync(
                                                string.Format("ERROR {0}: no file has been specified. Use /f before /a", arg),
                                                ErrorCode.FileNotFound);
                                            return;
                                        }

                                        var last = files[files.Count - 1];
                                        if (!string.IsNullOrEmpty(last.Alias))
                                        {
                                            await WriteErrorAsync(string.Format(
                                                    "ERROR {0}: file alias {1} has already been specified for source file '{2}'. Use /f before /a, and /a can only be used once per /f",
                                                    arg, last.Alias, last.SourceFilePath),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        last.Alias = value;
                                        break;

                                    case "deleteAfterUpload":
                                    case "deleteafterupload":
                                        worker.DeleteAfterUpload = true;
                                        break;

                                    // Adds every file directly inside an existing folder, not its
                                    // subfolders. An existing but empty folder adds nothing and
                                    // sets folderSpecified, which later gives the "folder is
                                    // empty" error instead of "no files specified".
                                    case "folder":
                                        var dirInfo = new DirectoryInfo(value);
                                        if (!dirInfo.Exists)
                                            break; // If directory specified with /Folder doesn't exist then do nothing

                                        foreach (var file in dirInfo.GetFiles())
                                        {
                                            var fd = new FileData
                                            {
                                                SourceFilePath = file.FullName,
                                            };
                                            worker.AddFile(fd);
                                        }

                                        folderSpecified = true;
                                        break;

                                    // The EmailParser converts the raw value. Repeating /from,
                                    // /to, /cc or /bcc replaces the earlier value rather than
                                    // adding to it.
                                    case "from":
                                        worker.EmailFrom = await logic.EmailParser.ParseEmailAsync(value);
                                        break;

                                    case "to":
                                        worker.EmailTo = await logic.EmailParser.ParseEmailsAsync(value);
                                        break;

                                    case "cc":
                                        worker.EmailCc = await logic.EmailParser.ParseEmailsAsync(value);
                                        break;

                                    case "bcc":
                                        worker.EmailBcc = await logic.EmailParser.ParseEmailsAsync(value);
                                        break;

                                    case "subject":
                                        worker.Subject = value;
                                        break;

                                    // /msg and /msgfile share worker.Message. Once it holds
                                    // non-empty text, any further /msg or /msgfile is rejected. An
                                    // empty /msg leaves it empty and blocks nothing.
                                    case "msg":
                                        if (!string.IsNullOrEmpty(worker.Message))
                                        {
                                            await WriteErrorAsync(
                                                string.Format("ERROR {0}: message has already been specified. Use /msg or /msgfile only once", arg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        worker.Message = value;
                                        break;

                                    case "msgfile":
                                        if (!string.IsNullOrEmpty(worker.Message))
                                        {
                                            await WriteErrorAsync(
                                                string.Format("ERROR {0}: message has already been specified. Use /msg or /msgfile only once", arg),
                                                ErrorCode.WrongParameters);
                                            return;
                                        }

                                        // The file must exist, and its whole content becomes the
                                        // message body.
                                        if (!File.Exists(value))
                                        {
                                            await WriteErrorAsync(
                                                string.Format(@"ERROR {1}: file '{0}' not found", value, arg), ErrorCode.FileNotFound);
                                            return;
                                        }

                                        worker.Message = File.ReadAllText(value);
                                        break;

                                    case "bcc_myself":
                                        worker.BccMyself = true;
                                        break;

                                    case "multiuse":
                                        worker.Multiuse = true;
                                        break;

                                    // Both switches turn on TestDebugMode from this point of the
                                    // parsing on. Errors raised by earlier tokens have already
                                    // gone through WriteErrorAsync.
                                    case "bootstrapper":
                                        TestDebugMode = true;
                                        break;
                                    case "testdebug":
                                        TestDebugMode = true;
                                        break;

                                    // Any name not matched above prints usage for the raw mode,
                                    // headed by this message. Because a message is passed,
                                    // UsageAsync skips the rich help page and ends with a
                                    // WrongParameters error.
                                    default:
                                        await UsageAsync(worker.WorkerModeRaw, $"ERROR: unknown parameter {arg}");
                                        return;
                                }
                            }
                        }

                        // Verbose logging follows the final console mode, which is known only
                        // after every switch has been read.
                        envInfo.VerboseLoggingEnabled = worker.IsVerbose;
                        // The expiry is fixed here. By default it is now plus
                        // DefaultDaysExpiration days. With /expires it is that date, plus any
                        // /days given after it.
                        sendMessageOptions.ExpiresAt = sendMessageOptions.ExpiresAt.Value.Add(tsAdd);
                        // Set by the modes that upload or share files. Only then is an empty file
                        // list rejected below.
                        var check = false;
                        switch (worker.WorkerMode)
                        {
                            // Download mode needs a target folder, which may be set either by a
                            // command or by /downloadTo.
                            case WorkerMode.Download:
                                if (string.IsNullOrEmpty(worker.DownloadLocation))
                                {
                                    await WriteErrorAsync(string.Format("ERROR: /downloadTo must be specified"), ErrorCode.WrongParameters);
                                    return;
                                }
                                break;
                            // Plain sync needs both /syncmode and /synctarget. A share operation
                            // needs neither, but every Sync run needs /syncShare.
                            case WorkerMode.Sync:
                                if (worker.SyncShareOperation == SyncShareOperation.None)
                                {
                                    if (worker.SyncMode == SyncMode.None)
                                    {
                                        await WriteErrorAsync(string.Format("ERROR: /SyncMode must be specified"), ErrorCode.WrongParameters);
                                        return;
                                    }
                                    if (worker.SyncTarget == null)
                                    {
                                        await WriteErrorAsync(string.Format("ERROR: /syncTarget  must be specified"), ErrorCode.WrongParameters);
                                        return;
                                    }
                                }
                                if (worker.SyncShare == null)
                                {
                                    await WriteErrorAsync(string.Format("ERROR: /syncShare must be specified"), ErrorCode.WrongParameters);
                                    return;
                                }
                                break;
                            // Anonymous FileDrop needs the URL captured by /url and at least one
                            // sender. It then fetches the FileDrop's own settings from the server
                            // before any upload.
                            case WorkerMode.FileDropAnonymous:
                                if (fileDropAnonUrl == null)
                                {
                                    await WriteErrorAsync(string.Format("ERROR: /url must be specified"), ErrorCode.WrongParameters);
                                    return;
                                }

                                if (!worker.AllSenders.Any())
                                {
                                    await WriteErrorAsync(string.Format("ERROR: /from must be specified as a valid email address"),
                                        ErrorCode.WrongParameters);
                                    return;
                                }
                                // Upload sessions in this mode are flagged as stateless when they
                                // start, and this storage replaces IUploadAttachmentState on the
                                // shared factory.
                                var sessionStates = ClassFactory.Instance.CreatePolicy<UploadSessionStorageXml>();
                                sessionStates.OnSessionStarted = s =>
                                {
                                    s.IsStatelessUpload = true;
                                };
                                ClassFactory.Instance.Register<IUploadAttachmentState>(sessionStates);

                                // The uploader is used only to fetch FileDrop info. Its request
                                // settings are marked not updateable for that call, and it is
                                // disposed once the settings are in hand.
                                using (var uploader = new Uploader(ClassFactory.Instance))
                                {
                                    worker.SetUploader(uploader);
                                    var requestSettings = uploader.Services.CreateNewSettings();
                                    requestSettings.IsNotUpdateable = true;

                                    uploader.Services.RequestSettings = requestSettings;
                                    var settings = await uploader.GetFileDropInfoAsync(fileDropAnonUrl);
                                    // The settings returned for the FileDrop become the worker's
                                    // static provider, in place of locally stored credentials.
                                    worker.SetStaticProvider(settings);
                                }

                                worker.FileDropUri = fileDropAnonUrl;
                                check = true;
                                break;
                            // FileLink needs exactly one attachment, either one uploaded file or
                            // one /r attachment ID.
                            case WorkerMode.FileLink:
                                if (files.Count != 1)
                                {
                                    await WriteErrorAsync(string.Format("ERROR: you need to specify one attachment only"), ErrorCode.WrongParameters);
                                    return;
                                }
                                check = true;
                                break;
                            // The FileDrop key acts as a one-time API key. Credential checking is
                            // turned off and NoSave is forced on.
                            case WorkerMode.FileDropAuthenticated:
                                if (string.IsNullOrEmpty(fileDropKey))
                                {
                                    await WriteErrorAsync(string.Format("Error: /filedrop_key must be specified"), ErrorCode.AuthenticationFailed);
                                    return;
                                }

                                worker.Settings.OnetimeApiKey = fileDropKey;
                                worker.NeedCheckCredentials = CheckCredentialsMode.NoCheck;
                                worker.NoSave = true;
                                check = true;
                                break;
                            // Recipients are required only when the message will actually be sent,
                            // that is, when /n was not given.
                            case WorkerMode.UploadAndSend:
                                if (!worker.NoSend && worker.EmailTo == null && worker.EmailCc == null && worker.EmailBcc == null)
                                {
                                    await WriteErrorAsync(string.Format("ERROR: no emails specified. Specify at least one email with any of the following parameters: /to, /cc, /bcc"),
                                        ErrorCode.WrongParameters);
                                    return;
                                }
                                check = true;
                                break;
                            // FileRequest needs exactly one parsed /to address and a non-empty
                            // subject. It does not set check, so it needs no files.
                            case WorkerMode.FileRequest:
                                if (worker.EmailTo == null || worker.EmailTo.Length != 1)
                                {
                                    await WriteErrorAsync(string.Format("ERROR: email not specified. Specify exactly one email with /to parameter"),
                                        ErrorCode.WrongParameters);
                                    return;
                                }
                                if (string.IsNullOrEmpty(worker.Subject))
                                {
                                    await WriteErrorAsync(string.Format("ERROR: subject not specified. Specify it with /subject parameter"),
                                        ErrorCode.WrongParameters);
                                    return;
                                }
                                break;
                        }

                        // For modes that set check, an empty file list is an error. The message
                        // and code depend on whether an existing /folder turned out empty
                        // (FileNotFound) or no source was given (WrongParameters).
                        if (check && files.Count == 0)
                        {
                            if (!folderSpecified)
                            {
                                await WriteErrorAsync(string.Format("ERROR: no files specified. Specify at least one source file with parameter /f, or attachment with /a, or folder with /folder"),
                                    ErrorCode.WrongParameters);
                                return;
                            }

                            await WriteErrorAsync(string.Format("Specified upload folder is empty, no work will be done"), ErrorCode.FileNotFound);
                            return;
                        }

                        // The server URI is resolved from the settings, using /url when given. A
                        // null result ends the run with AuthenticationFailed.
                        var baseUri = worker.Settings.ResolveUri();
                        if (baseUri == null)
                        {
                            await WriteErrorAsync(string.Format("ERROR: server uri not specified. Please use /url parameter, or make sure you have specified default parameters through Windows Agent"),
                                ErrorCode.AuthenticationFailed);
                            return;
                        }

                        // Interactive logon runs against the resolved URI before the API-key check
                        // below, so that check sees the key it produces.
                        if (worker.NeedCheckCredentials == CheckCredentialsMode.InteractiveLogon)
                        {
                            worker.PerformInteractiveLogon(baseUri);
                        }

                        // Every mode reaching this point needs a resolved API key, whether it came
                        // from /api_key, a FileDrop key, logon or stored settings.
                        if (string.IsNullOrEmpty(worker.Settings.ResolvedApiKey))
                        {
                            await WriteErrorAsync("ERROR: specify API key", ErrorCode.WrongParameters);
                            return;
                        }

                        // Mode None is left only by the help command, so nothing runs and
                        // operationDone keeps the value the help branch gave it.
                        if (worker.WorkerMode != WorkerMode.None)
                        {
                            worker.SendMessageOptions = sendMessageOptions;
                            // Passes the final NoSave choice to settings providers that support
                            // it, so /save and the FileDrop rules decide whether credentials are
                            // written back.
                            if (worker.SettingsProvider is ISettingsNoSave settingsNoSave)
                            {
                                settingsNoSave.NoSave = worker.NoSave;
                            }

                            if (worker.WorkerMode == WorkerMode.Sync)
                            {
                                if (worker.SyncShareOperation == SyncShareOperation.None)
                                {
                                    await worker.DoWorkAsync();
                                }
                                else
                                {
                                    await worker.DoFileShareOperationAsync();
                                }
                            }
                            else
                            {
                                // Modes other than Sync run on a clone of the factory that has the
                                // worker's settings provider registered on it, so the shared
                                // factory's own registration is left unchanged.
                                var factoryClone = ((ClassFactory)ClassFactory.Instance).Clone();
                                // allow worker to override settings
                                factoryClone.Register<ISettingsProvider>(worker.SettingsProvider);
                                await worker.DoWorkAsync(factoryClone);
                            }

                            // Reached only when the operation returned without throwing. An
                            // exception skips this, and the handlers below set the flag instead.
                            operationDone = true;
                        }

                    }

                    #endregion
                }
            }
            catch (UploadException x)
            {
                exception = x;
            }
            catch (WebException x)
            {
                exception = x;
            }
            catch (Exception x)
            {
                exception = x;
            }

            // Each caught exception is reported once here. The order of the patterns matters: the
            // more specific UploadException and WebException must come before the general
            // Exception case.
            switch (exception)
            {
                case UploadException uploadException:
                    {
                        switch (uploadException.ErrorCode)
                        {
                            // Credential-related server errors map to AuthenticationFailed, so
                            // scripts can tell a bad login apart from a connection problem or any
                            // other failure.
                            case HttpErrorCode.ApplicationPasswordRequired:
                            case HttpErrorCode.InvalidApplicationPassword:
                            case HttpErrorCode.PasswordExpired:
                            case HttpErrorCode.InvalidUsernamePassword:
                                await WriteErrorAsync(uploadException.Message, ErrorCode.AuthenticationFailed);
                                break;
                            case HttpErrorCode.ErrorConnectingToServer:
                                await WriteErrorAsync(uploadException.Message, ErrorCode.ServerConnectionError);
                                break;
                            default:
                                await WriteErrorAsync(uploadException.Message, ErrorCode.RuntimeError);
                                break;
                        }

                        operationDone = true;
                        break;
                    }
                // Network failures are written in full to the trace but shown on the console only
                // by message, with ServerConnectionError as the exit code.
                case WebException webException:
                    Trace.TraceError(webException.ToString());
                    await WriteErrorAsync(webException.Message, ErrorCode.ServerConnectionError);
                    operationDone = true;
                    break;
                case Exception exception2:
                    Trace.TraceError(exception2.ToString());
                    await WriteErrorAsync(exception2.Message, ErrorCode.RuntimeError);
                    operationDone = true;
                    break;
            }

            // Reached when nothing was run or reported, for example when no arguments were given.
            if (!operationDone)
            {
                await WriteErrorAsync(Format("{0}\r\n{1}", GetConsoleWelcomeString(), ParameterParser.GetUseHelpString()), ErrorCode.WrongParameters);
            }

            // Reached only when the try block ended without an early return. It flushes trace and
            // console output before the process ends normally.
            Trace.Flush();
            await Console.Out.FlushAsync();
            if (Console.Error != null) await Console.Error.FlushAsync();
        }

        /// <summary>
        /// Decides between exiting at once and only recording the exit code. It is set by
        /// /testdebug in Main, or by /testdebug or /bootstrapper while parsing.
        /// </summary>
        private static bool TestDebugMode { get; set; }

        /// <summary>
        /// Prints the message and the numeric exit code, then ends the run. Example: an ErrorCode
        /// whose value is 2 gives the line "...the exit code is set to 2" and process exit code 2.
        /// </summary>
        internal static async Task WriteErrorAsync(string msg, ErrorCode errorCode)
        {
            var exitCode = (int)errorCode;
            await Worker.WriteErrorAsync(msg);
            await Worker.WriteErrorAsync(Utils.FormatInvariant($"An error is occurred and the exit code is set to {exitCode}"));
            // Trace is flushed before Environment.Exit so the error entries reach their listeners
            // before the process stops.
            Trace.Flush();

            // In TestDebugMode control returns to the caller, which must return on its own. That
            // is why every WriteErrorAsync call above is followed by return.
            if (TestDebugMode)
                Environment.ExitCode = exitCode;
            else
                Environment.Exit(exitCode);
        }

        #region Usage Strings

        /// <summary>
        /// Uses the executing assembly's version, the same assembly whose version was given to
        /// envInfo.AppVersion.
        /// </summary>
        private static string GetConsoleWelcomeString()
        {
            return string.Format("ZendaRex version {0}", Assembly.GetExecutingAssembly().GetName().Version);
        }

        /// <summary>
        /// Maps a mode to a help page name, with "help" for any mode not listed. When there is HTML
        /// content, it writes the page under the temp folder and opens it. Any failure is printed
        /// and reported as false, so the caller falls back to plain-text usage.
        /// </summary>
        private static bool DisplayRichHelp(WorkerMode mode)
        {
            string tmpFile = null;
            try
            {
                string helpHtml = null;
                var helpName = "help";
                switch (mode)
                {
                    case WorkerMode.UploadAndSend:
                        helpName = "send";
                        break;

                    case WorkerMode.Download:
                        helpName = "download";
                        break;

                    case WorkerMode.FileDropAnonymous:
                        helpName = "filedrop";
                        break;

                    case WorkerMode.FileLink:
                        helpName = "filelink";
                        break;

                    case WorkerMode.FileRequest:
                        helpName = "filerequest";
                        break;

                    case WorkerMode.Sync:
                        helpName = "sync";
                        break;

                    case WorkerMode.GetApiKey:
                        helpName = "getapikey";
                        break;
                }

                if (!string.IsNullOrEmpty(helpHtml))
                {
                    // The page goes to <temp>\HtmlHelp\ZendaRex\<name>.html. The folder is created
                    // if needed, and an existing page is overwritten.
                    var helpFolder = Path.Combine(Path.GetTempPath(), "HtmlHelp", "ZendaRex");
                    tmpFile = Path.Combine(helpFolder, helpName + ".html");
                    if (!Directory.Exists(helpFolder))
                    {
                        Directory.CreateDirectory(helpFolder);
                    }
                    File.WriteAllText(tmpFile, helpHtml);
                    if (File.Exists(tmpFile))
                    {
                        // The Process handle returned for the opened page is disposed at once.
                        // Returning true tells UsageAsync that no text usage is needed.
                        using (Process.Start(tmpFile))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception x)
            {
                // The message includes the temp path, which is still null when the failure came
                // before the path was built.
                Console.WriteLine(Format("Unable to execute help file: {0}. Help file path is '{1}'", x.Message, tmpFile));
            }

            return false;
        }

        /// <summary>
        /// Builds the usage text, with every mode-specific section when mode is null or only the
        /// matching section otherwise. The common authentication and common parameter sections are
        /// always included. The text is reported through WriteErrorAsync, so even a help request
        /// ends with the WrongParameters exit code.
        /// </summary>
        private static async Task UsageAsync(WorkerMode? mode, IFormattable errMessage = null)
        {
            // The rich help page is tried only for a plain help request about a known mode. An
            // error message or a null mode always goes to the text output.
            if (errMessage == null && mode != null && DisplayRichHelp(mode.Value))
                return;

            var sb = new StringBuilder();
            if (errMessage != null)
                sb.AppendLine(Utils.FormatInvariant(errMessage));

            sb.AppendLine(GetConsoleWelcomeString());
            // Worker.MaxFolderLengthDefault is formatted into the download line with the invariant
            // culture, so the number appears the same in every locale.
            if (mode == null || mode.Value == WorkerMode.Download)
            {
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,"To download files: ZendaRex /downloadTo:folderMask [/maxFolderLength:{0}] [/url:url] [/api_key:api key] [/u:username] [/p:password] [/k] [/c:s[ilent]|v[erbose]] [/downloadOverwrite] [/downloadDelete] [/downloadAppendMessageId] [/sent_in_the_last:HOURS]|[/sent_after:YYYYMMDD] ",
                    Worker.MaxFolderLengthDefault));
                sb.AppendLine();
            }

            if (mode == null || mode.Value == WorkerMode.UploadAndSend)
            {
                sb.AppendLine(
                    "To send files: ZendaRex [/url:url] [/api_key:api key] [/u:username] [/p:password] /to:email [/cc:email] [/bcc:email] [/subject:subject] [/msg:message] [/msgfile:[drive:][path]filename] [/expires:YYMMDD] [/expires_after_downloads:N] [/days:D] [/secure:AnyAuthenticated|Anyone|SelectedAndLocal|SelectedAndDomain|SelectedOnly] [/k] [/n] [/validate_recipients:[on|off]] [/c:s[ilent]|v[erbose]|a[ttachment]|m[essage]] [/f:[drive:][path]filename [/a:alias]]|[/folder:[drive:][path]] [/deleteAfterUpload] [/r:attachmentid] [/f:[drive:][path]filename2 [/a:alias2]...] ");
                sb.AppendLine("Emails must be separated with comma or semicolon. You can also supply path to file containing emails, one per line.");
                sb.AppendLine();
            }

            if (mode == null || mode.Value == WorkerMode.FileRequest)
            {
                sb.AppendLine(
                    "To send file request: ZendaRex /filerequest /to:email [/url:url] [/api_key:api key] [/u:username] [/p:password] /subject:subject [/msg:message] [/msgfile:[drive:][path]filename] [/expires:YYMMDD] [/multiuse] [/bcc_myself] [/k] [/n] [/c:s[ilent]|v[erbose]]");
                sb.AppendLine("/n - create url only, do not send message");
                sb.AppendLine();
            }

            if (mode == null || mode.Value == WorkerMode.FileLink)
            {
                sb.AppendLine(
                    "To create FileLink: ZendaRex [/url:url] [/api_key:api key] [/u:username] [/p:password] [/expires:YYMMDD] [/days:D] [/k] [/download_password:password] [/download_receipt:[on|off]] [/require_authentication:[on|off]] [/c:m[inimal]|v[erbose]] [/f:[drive:][path]filename [/a:alias]]|[/folder:[drive:][path]] [/deleteAfterUpload]|[/r:attachmentid]] ");
                sb.AppendLine("By defaut, download_receipt and require_authentication parameters will be taken from group policy");
                sb.AppendLine("You have to specify one attachment only, either through upload process or through /r switch");
                sb.AppendLine();
            }

            if (mode == null || mode.Value == WorkerMode.FileDropAnonymous)
            {
                sb.AppendLine(
                    "To send files through FileDrop: ZendaRex filedrop  /url:url /from:email  [/subject:subject] [/msg:message] [/msgfile:[drive:][path]filename] [/k] [/c:s[ilent]|v[erbose]|a[ttachment]|m[essage]] [/f:[drive:][path]filename [/a:alias]]|[/folder:[drive:][path]] [/deleteAfterUpload] [/r:attachmentid] [/f:[drive:][path]filename2 [/a:alias2]...] ");
                sb.AppendLine();
            }

            if (mode == null || mode.Value == WorkerMode.GetApiKey)
            {
                sb.AppendLine(
                    "To get API key for specified user: ZendaRex /getapikey:user@domain.com [/url:url] [/api_key:api key] [/u:username] [/p:password] [/k] [/c:s[ilent]|v[erbose]]");
                sb.AppendLine();
            }

            // These authentication and common sections are printed for every mode, after the
            // mode-specific syntax lines.
            sb.AppendLine("-- Common authentication parameters:");
            sb.AppendLine(
                "/interactive_logon: use interactive logon in the default browser (optional, will use saved credentials if omitted)");
            sb.AppendLine("/url: base url (optional, will use saved credentials if omitted)");
            sb.AppendLine("/api_key: api key (optional, will use saved credentials if omitted)");
            sb.AppendLine(
                "/u: new user name (optional, will use saved credentials if omitted). Note: this functionality is scheduled for phase out.");
            sb.AppendLine(
                "/p: new password (optional, will use saved credentials if omitted). Note: this functionality is scheduled for phase out.");
            sb.AppendLine("NOTE: new username and api key will be saved if used and you specify /save parameter");
            sb.AppendLine();

            sb.AppendLine("-- Common parameters:");
            sb.AppendLine("By default, HTTPS will be validated and uploaded files will be validated when sending attachment.");
            sb.AppendLine("/w wait for validation of uploaded files.");
            sb.AppendLine("/w- do NOT wait for validation of uploaded files");
            sb.AppendLine("/c: what to write to console: [n]ormal, [s]ilent, v[erbose], [a]ttachments only, or [m]essage only");
            sb.AppendLine("/toleratereadsettingsfailure ignores any error while attempting to read settings from the server (and use cached settings)");
            sb.AppendLine();

            if (mode == null || mode.Value == WorkerMode.Download)
            {
                sb.AppendLine("-- Download parameters:");
                sb.AppendLine("/downloadTo: folder to download, C:\\DOWNLOADS\\%YY%\\%MM%\\%DD%\\%DOMAIN:100%\\%SENDER:50%\\%SUBJECT:50%");
                sb.AppendLine("Escape literal % as %%");
                sb.AppendLine("YYYY=4 digits, YY,MM,DD= 2 digits (zero-padded), M,D = 1 or 2 digits (no padding)");
                sb.AppendLine("[DOMAIN|SENDER|SUBJECT]:XXX means cropping string to XXX digits (optional)");
                sb.AppendLine(string.Format(CultureInfo.InvariantCulture,"/maxFolderLength: crop folder name to specified length (default is {0})",
                    Worker.MaxFolderLengthDefault));
                sb.AppendLine("/downloadOverwrite overwrite any files while downloading");
                sb.AppendLine("/downloadDelete delete files from the server after they have been successfully downloaded");
                sb.AppendLine("/sent_after:YYYYMMDD only download files that have been uploaded after specified date in YYYYMMDD format");
                sb.AppendLine("/sent_in_the_last:HOURS only download files that have been upload in the last specified HOURS");
                sb.AppendLine();
            }

            if (mode == null || mode.Value == WorkerMode.UploadAndSend)
            {
                sb.AppendLine("-- Send parameters:");
                sb.AppendLine("/f: file path to upload.");
                sb.AppendLine("/a: set file name after uploading.");
                sb.AppendLine("NOTE: you can use /f and /a as many times as necessary.");
                sb.AppendLine("/folder: folder path to upload.");
                sb.AppendLine(
                    "NOTE: you can use /folder as many times as necessary, but email will not be sent if they are all empty.");
                sb.AppendLine("/deleteAfterUpload delete files after files have been uploaded.");
                sb.AppendLine(
                    "NOTE: if email needs to be sent, files will be deleted after email has been sent, not after they've been uploaded.");
                sb.AppendLine("/to: comma separated list of recipients -  address@domain.com,address2@domain.com.");
                sb.AppendLine("/cc: comma separated list of CC'd recipients -  address@domain.com,address2@domain.com.");
                sb.AppendLine("/bcc: comma separated list of BCC'd recipients -  address@domain.com,address2@domain.com.");
                sb.AppendLine("NOTE: at least one recipient must be specified.");
                sb.AppendLine("/subject: optional subject of the email message.");
                sb.AppendLine("/msg: optional message of the email message.");
                sb.AppendLine("/msgfile: read email message from the specified file, HTML.");
                sb.AppendLine("NOTE: /msg and /msghtml are mutually exclusive.");
                sb.AppendLine("/expires: date when attachments expire, in YYMMDD format.");
                sb.AppendLine("/days: attachments will expire in specified days. By default, 14 days.");
                sb.AppendLine(
                    "/secure: level of security. Options: AnyAuthenticated, Anyone, SelectedAndLocal, SelectedAndDomain, SelectedOnly. By default, SelectedOnly.");
                sb.AppendLine("/n - upload attachments only, do not send message and do not produce message ID.");
                sb.AppendLine("/nosend - upload attachments only and produce the message ID, but do not send the email.");
                sb.AppendLine("/validate_recipients: - 'on' to execute call to the server, 'off' not to execute; default is 'on'.");
            }

            // Printing usage counts as a failed run: the text goes out as an error and the process
            // ends, or in TestDebugMode records, the WrongParameters code.
            await WriteErrorAsync(sb.ToString(), ErrorCode.WrongParameters);
        }

        #endregion
    }
}
