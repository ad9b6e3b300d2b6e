/*
 * Runs one command-line job against a file transfer server: callers set options on a Worker (mode,
 * files, recipients, download and sync settings), then call one of its entry points.
 * DoWorkAsync(IClassFactory) opens a tracking uploader, checks credentials, validates expiry and
 * local file sizes against the server settings, and then dispatches on WorkerMode to get an API
 * key, create a file request or link, drop files anonymously, download message attachments, or
 * upload and send a message. The parameterless DoWorkAsync and DoFileShareOperationAsync run sync
 * and share operations through a remote disk API built from the same settings. currentUploader and
 * currentWorker are set only while DoWorkAsync(IClassFactory) runs, and UploadAttachmentAsync
 * depends on them, so uploads must happen inside that call. The nested uploader records each
 * uploaded attachment and, when disposed, deletes from the server those never confirmed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SelveNor.Fta;
using SelveNor.Fta.LegacyXml;
using SelveNor.FileSystem;
using SelveNor.HttpHelpers;
using SelveNor.RestApi;
using SelveNor.Settings;
using SelveNor.SyncProcessor;
using SelveNor.Wcf;

namespace SelveNor
{
    /// <summary>
    /// Holds the options of one run plus the per-run uploader state; Settings is read from
    /// SettingsProvider on every access, so SettingsProvider must be assigned before any member
    /// that touches Settings is used.
    /// </summary>
    internal sealed class Worker : IDisposable
    {
        /// <summary>
        /// Null means no mode has been chosen yet; the WorkerMode getter then reports
        /// UploadAndSend, and the first assignment through the setter fixes the value.
        /// </summary>
        private WorkerMode? workerMode = null;
        internal FileLinkParameters FileLinkParameters;
        private string subject;
        private string msg;
        /// <summary>
        /// Records whether ChunkLength was assigned at all, even to null, so UploadAttachmentAsync
        /// can tell an explicit value from "use the server's chunk length".
        /// </summary>
        private bool chunkLengthSet;
        private long? chunkLength;
        /// <summary>
        /// Folder path length limit passed to ResolvePath when DownloadMaxFolderLength is null.
        /// </summary>
        public const int MaxFolderLengthDefault = 200;
        private bool tolerateReadSettingsFailure;

        public ConsoleOutputMode Mode { get; set; }
        public bool IsVerbose
        {
            get
            {
                // Both verbose levels count as verbose; ExtendedVerbose additionally routes the
                // uploader's own log to the console in SetUploader.
                return Mode == ConsoleOutputMode.Verbose || Mode == ConsoleOutputMode.ExtendedVerbose;
            }
        }

        /// <summary>
        /// Exposes the unresolved value so callers can tell "never set" apart from an explicit
        /// UploadAndSend.
        /// </summary>
        public WorkerMode? WorkerModeRaw { get { return workerMode; } }
        public WorkerMode WorkerMode
        {
            get { return workerMode.GetValueOrDefault(WorkerMode.UploadAndSend); }
            set
            {
                // Repeating the same value is accepted; only a different value after the first
                // throws, e.g. setting FileLink twice passes, but FileLink then Download throws.
                if (workerMode.HasValue && workerMode.Value != value)
                {
                    throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, "WorkerMode has been fixed as {0}, unable to set property value", workerMode.Value));
                }
                workerMode = value;
            }
        }
        public MessageRequestFilter DownloadMessageRequestFilter { get; set; }
        public bool NoSend { get; set; }
        public bool? BccMyself { get; set; }
        public bool? Multiuse { get; set; }
        public bool DeleteAfterUpload { get; set; }
        public string DownloadLocation { get; set; }
        public int? DownloadMaxFolderLength { get; set; }
        public bool DownloadDelete { get; set; }
        public bool DownloadOverwrite { get; set; }
        public bool DownloadAppendMessageId { get; set; }
        public string EmailFrom { get; set; }
        public string[] EmailTo { get; set; }
        public string[] EmailCc { get; set; }
        public string[] EmailBcc { get; set; }
        public SyncMode SyncMode { get; set; }
        public string SyncTarget { get; set; }
        public string SyncShare { get; set; }
        public bool ConnectivityTest { get; set; }
        public UseIncrementalSync SyncIncremental { get; set; }
        internal SyncShareOperation SyncShareOperation { get; set; }

        /// <summary>
        /// Returns the live list, so changes made through it are what DoWorkAsync validates and
        /// uploads.
        /// </summary>
        public List<FileData> Files { get { return files; } }
        public void AddFile(FileData data)
        {
            files.Add(data);
        }

        public string Subject { get { return subject; } set { subject = value; } }
        public string Message { get { return msg; } set { msg = value; } }

        private readonly List<FileData> files = new List<FileData>();
        public SendMessageOptions SendMessageOptions { get; set; }
        public CheckCredentialsMode NeedCheckCredentials { get; set; }
        public string LoginWithPassword { get; set; }
        /// <summary>
        /// Settings in bytes.
        /// </summary>
        public long? ChunkLength
        {
            // Assigning any value, null included, marks the length as explicit; a null then makes
            // UploadAttachmentAsync use a plain new session instead of the server's
            // ChunkLengthToUpload.
            get { return chunkLength; }
            set
            {
                chunkLength = value;
                chunkLengthSet = true;
            }
        }

        /// <summary>
        /// Defaults to true, so the uploader does not auto-save settings unless a caller clears
        /// this; DoWorkAsync copies it into NoAutoSaveSettings.
        /// </summary>
        private bool noSave = true;
        public bool NoSave { get { return noSave; } set { noSave = value; } }

        [DependencyInjection]
        public ISettingsProvider SettingsProvider { get; set; }

        public void PerformInteractiveLogon(Uri uri)
        {
            using (var provider = ClassFactory.Instance.CreatePolicy<ISessionApiKeyProvider>())
            {
                var loginUri = new Uri(uri, "/session/api");
                provider.SetUri(loginUri);
                provider.OpenExternalWindow();

                Console.WriteLine("Waiting for the external authentication to complete. Please follow the directions in your default browser.");

                provider.Run();

                // A null or empty key leaves the persisted key as it was.
                if (!string.IsNullOrEmpty(provider.ApiKey))
                {
                    Settings.PersistedApiKey = provider.ApiKey;
                }
            }
        }

        /// <summary>
        /// Pins the run to a fixed settings object: nothing is saved back, and DoWorkAsync skips
        /// the credential check and only calls InitAsync.
        /// </summary>
        public void SetStaticProvider(SharedSettings settings)
        {
            SettingsProvider = new SettingsProviderStatic(settings);
            NoSave = true;
            NeedCheckCredentials = CheckCredentialsMode.NoCheck;
        }

        /// <summary>
        /// With InitWithKey or InteractiveLogon and a resolvable API key, only InitAsync validates
        /// the key; in any other mode, or when no key resolves, a logon with LoginWithPassword runs
        /// first. It uses currentUploader, so it only works inside DoWorkAsync(IClassFactory).
        /// </summary>
        private async Task CheckLoginAsync()
        {
            if (NeedCheckCredentials == CheckCredentialsMode.InitWithKey || NeedCheckCredentials == CheckCredentialsMode.InteractiveLogon)
            {
                if (!string.IsNullOrEmpty(Settings.ResolvedApiKey))
                {
                    await WriteVerboseAsync("Checking api key...");
                    await currentUploader.InitAsync();
                    return;
                }
            }
            await WriteVerboseAsync("Checking login...");
            await currentUploader.CheckLogOnAsync(Settings, LoginWithPassword);
            await currentUploader.InitAsync();
        }

        public Task WriteOutputAsync(string msg, object parameter)
        {
            return WriteOutputAsync(string.Format(CultureInfo.CurrentCulture, msg, parameter));
        }

        public Task WriteOutputAsync(string format, params object[] parameters)
        {
            return WriteOutputAsync(string.Format(CultureInfo.CurrentCulture, format, parameters));
        }

        private Task WriteOutputAsync(string msg)
        {
            var consoleOut = Console.Out;
            // When Console.Out is null nothing is written and a completed task is returned, so
            // callers can always await the result.
            return consoleOut?.WriteLineAsync(msg) ?? Task.CompletedTask;
        }

        public Task WriteVerboseAsync(string msg, object parameter)
        {
            // The format is applied only when verbose output is on, so quiet modes skip the
            // formatting work.
            return IsVerbose ? WriteOutputAsync(string.Format(CultureInfo.CurrentCulture, msg, parameter)) : Task.CompletedTask;
        }

        public async Task WriteVerboseAsync(string msg)
        {
            if (IsVerbose)
                await WriteOutputAsync(msg);
        }

        public static Task WriteErrorAsync(string msgFormat, params object[] parameters)
        {
            return WriteErrorAsync(string.Format(CultureInfo.CurrentCulture, msgFormat, parameters));
        }

        /// <summary>
        /// Errors go to standard error and also to Trace listeners, so they are recorded even when
        /// the console is redirected.
        /// </summary>
        public static async Task WriteErrorAsync(string msg)
        {
            var consoleError = Console.Error;
            await consoleError?.WriteLineAsync(msg);
            Trace.WriteLine(msg);
        }

        public string GetApiKeyParameter { get; set; }

        public bool TolerateReadSettingsFailure
        {
            get { return tolerateReadSettingsFailure; }
            set { tolerateReadSettingsFailure = value; }
        }

        /// <summary>
        /// Yields EmailFrom first when it is non-empty, then every To, Cc and Bcc address; the
        /// anonymous file drop takes the first item as its sender, so a recipient address is used
        /// when EmailFrom is empty.
        /// </summary>
        public IEnumerable<string> AllSenders
        {
            get
            {
                if (!string.IsNullOrEmpty(EmailFrom))
                {
                    yield return EmailFrom;
                }
                foreach (var email in GetAllRecipients())
                {
                    yield return email;
                }
            }
        }

        /// <summary>
        /// Concatenates To, Cc and Bcc in that order, skipping null arrays and keeping duplicates;
        /// with all three null the result is an empty array.
        /// </summary>
        private string[] GetAllRecipients()
        {
            var list = new List<string>();
            if (EmailTo != null)
            {
                list.AddRange(EmailTo);
            }
            if (EmailCc != null)
            {
                list.AddRange(EmailCc);
            }
            if (EmailBcc != null)
            {
                list.AddRange(EmailBcc);
            }
            return list.ToArray();
        }

        [SuppressMessage("Design", "CA1062:Validate arguments of public methods", Justification = "Mode cannot be null")]
        public void SetUploader(Uploader uploader)
        {
            // Only ExtendedVerbose hooks the uploader's verbose log to Console.Out; other modes
            // leave the uploader's logger as it is.
            if (Mode == ConsoleOutputMode.ExtendedVerbose)
            {
                uploader.Services.VerboseLogger = Console.Out.WriteLineAsync;
            }
        }

        private UploaderWorker CurrentWorker
        {
            // Built on first use around currentUploader; DoWorkAsync resets it to null when it
            // starts, so the lazily built worker wraps the uploader of the current call.
            get { return currentWorker ?? (currentWorker = new UploaderWorker(currentUploader)); }
        }

        /// <summary>
        /// Sync entry point: the remote API is configured from Settings, SyncTarget is made
        /// absolute relative to the current directory, and a connectivity test is accepted here
        /// rather than rejected.
        /// </summary>
        public Task DoWorkAsync()
        {
            ClassFactory.Create(out SyncWorker worker);

            SetConnection(worker.Scanner.RemoteAPI);
            worker.TargetFolder = Path.GetFullPath(SyncTarget);
            worker.SyncMode = SyncMode;
            worker.UseIncremental = SyncIncremental;
            worker.ConnectivityTest = AcceptConnectivityTest();
            return worker.RunAsync();
        }

        /// <summary>
        /// Called by modes that cannot run as a dry run, so a requested connectivity test stops
        /// them before any server work.
        /// </summary>
        private void RejectConnectivityTest()
        {
            if (ConnectivityTest)
            {
                throw new InvalidOperationException($"Cannot perform connectivity test for {WorkerMode}");
            }
        }

        /// <summary>
        /// Prints a notice and returns the flag, for modes that support a test-only run.
        /// </summary>
        private bool AcceptConnectivityTest()
        {
            if (ConnectivityTest)
            {
                Console.Out.WriteLine("Performing connectivity test only");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Connection info is rebuilt from the current Settings on each call; DefaultBaseUrl must
        /// be an absolute URI or the Uri constructor throws, and SyncShare becomes the share id.
        /// </summary>
        private void SetConnection(IRemoteDiskAPI remoteAPI)
        {
            remoteAPI.SetConnectionConfig(new RemoteDiskConnectionInfo()
            {
                IsLegacyServer = Settings.IsLegacyVersion,
                RemoteDiskInfo = new RemoteDiskInfo()
                {
                    ApiKey = Settings.ResolvedApiKey,
                    BaseUri = new Uri(Settings.DefaultBaseUrl),
                    ShareId = SyncShare
                }
            });
        }

        /// <summary>
        /// Share management entry point: after the connection is set, the chosen operation acts on
        /// worker.ShareId; Create prints the id the server returns.
        /// </summary>
        public async Task DoFileShareOperationAsync()
        {
            RejectConnectivityTest();
            ClassFactory.Create(out RemoteDiskParser worker);
            SetConnection(worker);
            switch (SyncShareOperation)
            {
                case SyncShareOperation.Create:
                    {
                        var id = await worker.CreateShareAsync(worker.ShareId, 5);
                        await WriteOutputAsync(id);
                        break;
                    }

                case SyncShareOperation.Delete:
                    {
                        await worker.DeleteShareAsync(worker.ShareId);
                        break;
                    }

                case SyncShareOperation.Purge:
                    {
                        await worker.PurgeSharesAsync(worker.ShareId);
                        break;
                    }

                // Any value other than Create, Delete or Purge ends the call with an
                // ArgumentException.
                default: throw new ArgumentException($"Unknown sync share operation {SyncShareOperation}", nameof(SyncShareOperation));
            }
        }

        public Uri FileDropUri { get; set; }

        /// <summary>
        /// Uploader of the running DoWorkAsync(IClassFactory) call; UploadAttachmentAsync and
        /// CheckLoginAsync read it, and it is null outside that call once a call has finished
        /// normally.
        /// </summary>
        UploaderWithAutoTrackingAttachments currentUploader;
        UploaderWorker currentWorker;
        /// <summary>
        /// Main entry point. Order: configure the uploader, check credentials or init, hold any
        /// failure, check the file drop feature, check expiry, rethrow, validate local files, then
        /// dispatch on WorkerMode. Leaving the using block disposes the uploader, which deletes
        /// attachments uploaded in this call that were never confirmed.
        /// </summary>
        public async Task DoWorkAsync(IClassFactory factory)
        {
            using (var uploader = new UploaderWithAutoTrackingAttachments(factory, this.Settings))
            {
                SetUploader(uploader);
                currentUploader = uploader;
                // A call that ended early left its worker, which holds that call's uploader.
                currentWorker = null;
                uploader.SettingsProvider = SettingsProvider;
                uploader.Services.NoAutoSaveSettings = NoSave;
                uploader.Services.TolerateReadSettingsFailure = TolerateReadSettingsFailure;

                // A login or init failure is held rather than thrown at once, so the file drop
                // feature check below can throw first, and the expiry check is skipped when it is
                // set.
                Exception exResult = null;
                try
                {
                    if (NeedCheckCredentials != CheckCredentialsMode.NoCheck)
                    {
                        await CheckLoginAsync();
                    }
                    else
                    {
                        await uploader.InitAsync();
                    }
                }
                catch (Exception ex)
                {
                    exResult = ex;
                }
                if (WorkerMode == WorkerMode.FileDropAnonymous && !Settings.IsFeatureEnabled(ServerFeature.AnonymousFileDrop))
                {
                    throw new NotSupportedException("FileDrop is not supported: server must be version 2.3.29 or later");
                }

                if (exResult == null)
                {
                    // Days are counted between dates only: an ExpiresAt 15 days after today, at
                    // any hour, gives 15, which aborts the run when MaxDateExpiration is 14.
                    if (Settings.MaxDateExpiration.HasValue && SendMessageOptions.ExpiresAt.HasValue)
                    {
                        var daysToExpire = (int)(SendMessageOptions.ExpiresAt.Value.Date - DateTime.Today).TotalDays;
                        if (daysToExpire > Settings.MaxDateExpiration.Value)
                        {
                            exResult = new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "Max expiry date set at {0} days, but you are trying to upload files with expiration set at {1} days. Operation aborted", Settings.MaxDateExpiration.Value, daysToExpire));
                        }
                    }
                }

                if (exResult != null)
                {
                    throw exResult;
                }

                // A byte budget shared by all files without an AttachmentID: with a 100 MB limit,
                // files of 60 MB and 50 MB drive it to -10 MB on the second file, which is named
                // in the error. Files that already have an id are not counted.
                long remainingLength = Settings.MaxFileSizeInBytes;
                foreach (var fileInfo in files)
                {
                    // Files that already carry an attachment id are not checked locally; they are
                    // only registered during upload.
                    if (string.IsNullOrEmpty(fileInfo.AttachmentID))
                    {
                        try
                        {
                            var fi = new FileInfo(fileInfo.SourceFilePath);
                            if (!fi.Exists)
                            {
                                throw fileInfo.CreateException(Program.Format("File {0} does not exist", fileInfo.SourceFilePath));
                            }
                            remainingLength -= fi.Length;
                            if (remainingLength < 0)
                            {
                                throw fileInfo.CreateException(Program.Format("File is too large, limit of {0:#,##0} available bytes at the server exceeded when processing file {1}", Settings.MaxFileSizeInBytes, fileInfo.SourceFilePath));
                            }
                            if (Settings.BlockedByExtension(fileInfo.SourceFilePath))
                            {
                                throw fileInfo.CreateException(Program.Format("File {0} has disallowed extension or is not of allowed type", fileInfo.SourceFilePath));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Every failure in the checks, including the ones raised just above
                            // and I/O errors from FileInfo, leaves through
                            // fileInfo.CreateException, so the error is tied to the file.
                            throw fileInfo.CreateException(ex);
                        }
                    }
                }

                // Every mode except Download calls RejectConnectivityTest; Download runs its own
                // test-only path.
                switch (WorkerMode)
                {
                    case WorkerMode.GetApiKey:
                        {
                            RejectConnectivityTest();
                            var key = await uploader.GetApiKeyForEmailAsync(GetApiKeyParameter);
                            await WriteOutputAsync(key);
                            break;
                        }

                    case WorkerMode.FileRequest:
                        {
                            RejectConnectivityTest();
                            // Only EmailTo[0] becomes the recipient, so EmailTo must hold at least
                            // one address. ExpiresAt is kept only when its date is after today:
                            // unset defaults to today and becomes null, tomorrow is passed on.
                            var request = new FileRequestParameters
                            {
                                Recipient = EmailTo[0],
                                Subject = Subject ?? "",
                                Message = Message ?? "",
                                SendEmail = !NoSend,
                                ExpiresAt = SendMessageOptions.ExpiresAt.GetValueOrDefault(DateTime.Today).Date > DateTime.Today ? SendMessageOptions.ExpiresAt : null,
                                BccMyself = BccMyself,
                                Multiuse = Multiuse
                            };
                            var url = await currentUploader.CreateFileRequestAsync(request);
                            await WriteOutputAsync(url);
                            break;
                        }

                    case WorkerMode.FileDropAuthenticated:
                        {
                            throw new NotSupportedException("Authenticated filedrop is no longer supported. Please use filedrop command.");
                        }

                    case WorkerMode.FileLink:
                        {
                            RejectConnectivityTest();
                            // Exactly one file is allowed, so the loop below runs once.
                            if (files.Count != 1)
                            {
                                throw new InvalidOperationException("FileLink requires one and only one file");
                            }
                            // Setting NoSend makes UploadAttachmentAsync confirm the attachment,
                            // so disposing the uploader does not delete the file behind the link;
                            // the flag stays set on this Worker afterwards.
                            NoSend = true;
                            foreach (var fileInfo in files)
                            {
                                var attachmentId = await UploadAttachmentAsync(fileInfo);
                                var link = await currentUploader.CreateFileLinkAsync(attachmentId, SendMessageOptions.ExpiresAt, this.FileLinkParameters);
                                // The link is printed only in verbose or MessageOnly modes; other
                                // modes produce no output here.
                                if (IsVerbose || Mode == ConsoleOutputMode.MessageOnly)
                                {
                                    await WriteOutputAsync(link);
                                }
                            }
                            break;
                        }

                    case WorkerMode.FileDropAnonymous:
                        {
                            RejectConnectivityTest();
                            // Each uploaded file is sent in its own file drop call carrying that
                            // one attachment, all from the same sender address.
                            var addressFrom = AllSenders.FirstOrDefault();
                            if (string.IsNullOrEmpty(addressFrom))
                            {
                                throw new InvalidOperationException("From email address not specified");
                            }
                            foreach (var fileInfo in files)
                            {
                                var attachmentId = await UploadAttachmentAsync(fileInfo);
                                if (!string.IsNullOrEmpty(attachmentId))
                                {
                                    var result = await uploader.SendToFileDropAsync(FileDropUri, addressFrom, subject, msg, new[] { attachmentId });
                                    if (IsVerbose)
                                    {
                                        if (string.IsNullOrEmpty(result.Response))
                                        {
                                            await WriteOutputAsync("Success");
                                        }
                                        else
                                        {
                                            await WriteOutputAsync("Server returned:");
                                            await WriteOutputAsync(result.Response);
                                        }
                                    }
                                }
                            }

                            // Only local files that received an attachment id are deleted; see
                            // DeleteFilesAsync.
                            if (DeleteAfterUpload)
                            {
                                await DeleteFilesAsync(files);
                            }

                            break;
                        }

                    case WorkerMode.Download:
                        {
                            // In a connectivity test messages are still listed and fetched, but no
                            // attachment is written.
                            var isConnectivityTest = AcceptConnectivityTest();
                            var messages = await uploader.GetMessagesAsync(DownloadMessageRequestFilter);
                            // Target paths claimed in this run, compared case-insensitively; a
                            // later attachment resolving to a claimed path, even one differing
                            // only in case, is skipped instead of overwriting the first. Values
                            // are unused and stay null.
                            var allPaths = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                            if (messages != null && messages.Messages != null)
                            {
                                foreach (var info in messages.Messages)
                                {
                                    try
                                    {
                                        var attachmentList = info.Attachments;
                                        // When the listing carries no attachments, the full
                                        // message is fetched to get them; a null message leaves
                                        // the list null and the message is passed over.
                                        if (attachmentList == null || attachmentList.Length == 0)
                                        {
                                            var msg = await uploader.GetMessageAsync(info.Id);
                                            attachmentList = msg?.Attachments;
                                        }
                                        if (attachmentList != null && attachmentList.Length > 0)
                                        {
                                            if (isConnectivityTest)
                                            {
                                                await WriteOutputAsync($"Skipping {attachmentList.Length} attachments for message {info.Id}, connectivity test mode");
                                                continue;
                                            }
                                            // The message decides its own folder under
                                            // DownloadLocation; a null or empty result is reported
                                            // and the message is skipped without deletion.
                                            var folderPath = info.ResolvePath(DownloadLocation, DownloadMaxFolderLength.GetValueOrDefault(MaxFolderLengthDefault));
                                            if (string.IsNullOrEmpty(folderPath))
                                            {
                                                await WriteErrorAsync(string.Format("Path location '{0}' cannot be resolved with message {1}", DownloadLocation, info));
                                                continue;
                                            }
                                            if (!Directory.Exists(folderPath))
                                            {
                                                Directory.CreateDirectory(folderPath);
                                            }
                                            var anyUploadError = false;
                                            foreach (var fileInfo in attachmentList)
                                            {
                                                var uri = fileInfo.ResolveUri();
                                                if (uri != null)
                                                {
                                                    // save the file
                                                    var fileName = fileInfo.FileName;
                                                    // Keeps the extension last, e.g. report.pdf for
                                                    // message 42 becomes report-42.pdf.
                                                    if (DownloadAppendMessageId && !string.IsNullOrEmpty(info.Id))
                                                    {
                                                        fileName = Path.GetFileNameWithoutExtension(fileName) + "-" + info.Id + Path.GetExtension(fileName);
                                                    }
                                                    var filePath = Path.Combine(folderPath, fileName);
                                                    // File names that climb out of or replace the folder
                                                    // are refused and flagged as an error, which also
                                                    // keeps the message from being deleted on the
                                                    // server.
                                                    if (!IsPathInsideFolder(filePath, folderPath))
                                                    {
                                                        if (Mode != ConsoleOutputMode.Silent)
                                                        {
                                                            await WriteErrorAsync(string.Format(CultureInfo.CurrentCulture, "Attachment file name '{0}' of message {1} resolves outside of '{2}'", fileName, info.Id, folderPath));
                                                        }
                                                        anyUploadError = true;
                                                        continue;
                                                    }
                                                    var url = fileInfo.Url;
                                                    var added = false;
                                                    // The factory runs only when the path is absent, so
                                                    // added tells whether this attachment claimed the
                                                    // path first.
                                                    allPaths.GetOrAdd(filePath, p => { added = true; return null; });

                                                    var skip = false;
                                                    if (!added)
                                                    {  // it was there
                                                        skip = true;
                                                    }
                                                    else if (System.IO.File.Exists(filePath))
                                                    {  // file was created before this process began, okay to delete if overwrite
                                                        await WriteVerboseAsync("File '{0}' already exists", filePath);
                                                        if (DownloadOverwrite)
                                                        {
                                                            FileUtils.DeleteIfExistsWithLockRetries(filePath);
                                                            await WriteVerboseAsync("Removed '{0}' which will be redownloaded", filePath);
                                                        }
                                                        else
                                                        {
                                                            skip = true;
                                                        }
                                                    }
                                                    // Skipped files do not count as errors, so they do
                                                    // not block DownloadDelete.
                                                    if (skip)
                                                    {
                                                        await WriteVerboseAsync("Skipping file {0}", filePath);
                                                    }
                                                    else
                                                    {
                                                        // Data is written to a .part file, validated, then
                                                        // moved into place, so a failed or invalid download
                                                        // leaves no file under the final name; a .part left
                                                        // by an earlier attempt is removed first.
                                                        var partFile = filePath + ".part";
                                                        FileUtils.DeleteIfExistsWithLockRetries(partFile);
                                                        await WriteVerboseAsync("Downloading file '{0}'", filePath);

                                                        try
                                                        {
                                                            await uploader.DownloadFileAsync(uri, () => System.IO.File.Create(partFile));
                                                            await FileUtils.ExecuteWithLockRetriesAsync(() => WorkerValidators.ValidateLocalFileAsync(fileInfo, partFile));
                                                            FileUtils.ExecuteWithLockRetries(() => System.IO.File.Move(partFile, filePath));
                                                        }
                                                        catch (Exception ex)
                                                        {
                                                            if (Mode != ConsoleOutputMode.Silent)
                                                            {
                                                                await WriteErrorAsync("Error validating download {0} to {1}: {2}", fileInfo.Url, partFile, ex.Message);
                                                            }
                                                            // A null filePath tells the block below that this
                                                            // attachment failed.
                                                            filePath = null;
                                                        }

                                                        if (filePath == null)
                                                        {
                                                            FileUtils.DeleteIfExistsWithLockRetries(partFile);
                                                            anyUploadError = true;
                                                        }
                                                    }
                                                }
                                            }
                                            // Attachments are deleted on the server only when no
                                            // attachment of this message failed or was refused.
                                            if (DownloadDelete && !anyUploadError)
                                            {
                                                await CurrentWorker.DeleteAttachmentsInMessageAsync(info.Id);
                                            }
                                        }

                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure is logged and reported for this message only;
                                        // the loop moves on to the next message.
                                        Trace.TraceError(ex.ToString());
                                        await WriteErrorAsync(string.Format("Error while downloading message {0}: {1}", info.Id, ex.Message));
                                    }
                                }
                            }
                            break;
                        }

                    // UploadAndSend and any other mode without its own case.
                    default:
                        {
                            RejectConnectivityTest();
                            if (!NoSend)
                            {
                                if (WorkerMode == WorkerMode.UploadAndSend)
                                {
                                    // Recipients are validated before anything is uploaded; when
                                    // any are invalid they are printed and the call returns
                                    // without uploading, though the uploader is still disposed.
                                    var recipients = GetAllRecipients();
                                    if (recipients.Length > 0)
                                    {
                                        var invalid = await CurrentWorker.ValidateRecipientsAsync(recipients);
                                        if (invalid?.Length > 0)
                                        {
                                            await WriteErrorAsync(string.Join(Environment.NewLine, invalid));
                                            return;
                                        }
                                    }
                                }
                                // When a message will be sent, uploads wait for server processing
                                // by default, so a blocked file stops the send; an explicit false
                                // is kept.
                                if (!WaitForAttachments.HasValue)
                                {
                                    WaitForAttachments = true;
                                }
                            }

                            // All files upload concurrently, which is why the uploader guards its
                            // attachment sets with a lock; one failed upload fails the whole call
                            // before any send.
                            await Task.WhenAll(files.Select(f => UploadAttachmentAsync(f)));

                            if (NoSend)
                            {
                                await WriteVerboseAsync("Not sending email because NoSend flag was specified");
                            }
                            else if (WorkerMode == WorkerMode.UploadAndSend)
                            {
                                var sendResult = await uploader.SendMessageAsync(new SendMessageInfo()
                                {
                                    RecipientsTo = EmailTo,
                                    RecipientsCc = EmailCc,
                                    RecipientsBcc = EmailBcc,
                                    Sender = EmailFrom,
                                    Subject = Subject ?? Messages.DefaultSubjectLine,
                                    HtmlBody = Message ?? Messages.DefaultMessageBody,
                                }, SendMessageOptions, null);
                                if (sendResult == null)
                                {
                                    await WriteVerboseAsync("Message sent, no response from the server");
                                }
                                else
                                {
                                    // Silent and AttachmentIdOnly print nothing for the server
                                    // response.
                                    switch (Mode)
                                    {
                                        case ConsoleOutputMode.Verbose:
                                        case ConsoleOutputMode.ExtendedVerbose:
                                            await WriteOutputAsync("\r\nMessage sent, response from the server is:" + "\r\n" + sendResult);
                                            break;
                                        case ConsoleOutputMode.MessageOnly:
                                            await WriteOutputAsync("\r\n" + sendResult);
                                            break;
                                    }
                                }
                            }
                            else
                            {
                                await WriteVerboseAsync("Not sending email because WorkingMode={0}", WorkerMode);
                            }

                            if (DeleteAfterUpload)
                            {
                                await DeleteFilesAsync(files);
                            }
                            break;
                        }
                }
            }
            // Cleared after the uploader is disposed; when an exception leaves the method these
            // lines do not run, which is why the start of the next call resets currentWorker.
            currentUploader = null;
            currentWorker = null;
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Uploader that records every attachment uploaded in its lifetime and every attachment
        /// confirmed as used; when disposed it deletes the uploaded but unconfirmed ones from the
        /// server.
        /// </summary>
        class UploaderWithAutoTrackingAttachments : Uploader
        {
            /// <summary>
            /// Ids confirmed as used or kept; these survive disposal.
            /// </summary>
            readonly HashSet<string> _attachmentsConfirmed = new HashSet<string>();

            /// <summary>
            /// Ids uploaded or registered by this uploader; its lock also guards
            /// _attachmentsConfirmed in AddAttachment, ConfirmAttachment and OnAttachmentUploaded.
            /// </summary>
            readonly HashSet<string> _attachments = new HashSet<string>();

            public UploaderWithAutoTrackingAttachments(IClassFactory factory, SharedSettings settings) : base(factory)
            {
                // Requests use the settings object passed in by the Worker.
                Services.RequestSettings = settings;
            }

            /// <summary>
            /// A null source means "every attachment tracked by this uploader".
            /// </summary>
            protected override IEnumerable<string> ResolveAttachments(IEnumerable<string> sourceAttachments)
            {
                return sourceAttachments ?? _attachments;
            }

            /// <summary>
            /// A new serializer is created per call over this uploader.
            /// </summary>
            public Task<XmlMessageInfoArray> GetMessagesAsync(MessageRequestFilter filter)
            {
                var serializer = new UploaderSerializer(this);
                return serializer.GetMessagesAsync(filter);
            }

            public Task<XmlMessage> GetMessageAsync(string id)
            {
                var serializer = new UploaderSerializer(this);
                return serializer.GetMessageAsync(id);
            }

            public Task<string> CreateFileLinkAsync(string attachmentId, DateTime? expiresAt, FileLinkParameters createParameters)
            {
                // Expiry, download receipt and authentication fields are always written; a
                // password is written only when non-empty. createParameters must not be null,
                // since its members are read directly.
                return ExecuteRequestPostAsync("/link", "link/url", writer =>
                {
                    using (var serializer = Services.ContentEncoder.CreateContentSerializer("link", writer))
                    {
                        serializer.WriteField("attachment", attachmentId);
                        serializer.WriteField("expires_at", expiresAt);
                        serializer.WriteField("download_receipt", createParameters.RequestDownloadReceipt);
                        serializer.WriteField("require_authentication", createParameters.RequireAuthentication);
                        if (!string.IsNullOrEmpty(createParameters.Password))
                        {
                            serializer.WriteField("password", createParameters.Password);
                        }
                    }
                });
            }

            /// <summary>
            /// Registers an attachment for sending.
            /// </summary>
            /// <param name="id">Attachment id</param>
            public void AddAttachment(string id)
            {
                // Uploads run at the same time, so the sets are changed under a lock.
                lock (_attachments) _attachments.Add(id);
                // Registering also confirms, so pre-existing attachment ids passed in by the
                // caller are never deleted on disposal.
                ConfirmAttachment(id);
            }

            /// <summary>
            /// Makes the attachment considered sent.
            /// </summary>
            /// <param name="id">Attachment id</param>
            public void ConfirmAttachment(string id)
            {
                lock (_attachments) _attachmentsConfirmed.Add(id);
            }

            public void AddAttachments(IEnumerable<string> ids)
            {
                if (ids != null)
                {
                    foreach (var id in ids)
                    {
                        AddAttachment(id);
                    }
                }
            }

            /// <summary>
            /// Resets attachments list.
            /// </summary>
            public void Restart()
            {
                _attachments.Clear();
            }

            protected override void ConfirmAttachmentUsage(string attachmentId)
            {
                // Records the id as confirmed before delegating, so it survives disposal.
                _attachmentsConfirmed.Add(attachmentId);
                base.ConfirmAttachmentUsage(attachmentId);
            }

            /// <summary>
            /// Unconfirmed ids are removed from tracking while their deletes start, all deletes are
            /// awaited together, and failures are logged instead of thrown so base disposal still
            /// runs.
            /// </summary>
            protected override void Dispose(bool isDisposing)
            {
                var tasks = new List<Task>();
                _attachments.RemoveWhere(id =>
                {
                    if (!_attachmentsConfirmed.Contains(id))
                    {
                        tasks.Add(DeleteAttachmentAsync(id));
                        return true;
                    }
                    return false;
                });
                Utils.ExecuteAndLogError(() => Utils.TaskWait(Task.WhenAll(tasks)));
                base.Dispose(isDisposing);
            }

            public Task DeleteAttachmentAsync(string attachmentId)
            {
                // Local upload state is dropped first; a 404 is accepted, so an attachment already
                // gone counts as deleted.
                Services.UploadStateFactory.DropAttachment(attachmentId);
                return ExecuteRequestWithLoginAsync(ApiUrls.SessionAttachment + "/" + attachmentId, HttpMethod.Delete, null, false,
                    httpReader =>
                    {
                        httpReader.ExpectHttpStatus = ExpectHttpStatus.NotFoundOrSuccess;
                    });
            }

            protected override void OnAttachmentUploaded(string attachmentId)
            {
                // Each uploaded id is recorded unconfirmed, so it is deleted on disposal unless
                // later confirmed.
                lock (_attachments) _attachments.Add(attachmentId);
            }
        }

        /// <summary>
        /// One instance per upload: the first report prints a progress line, later reports go back
        /// to that screen position and overwrite it.
        /// </summary>
        class AttachmentProgressReport
        {
            string lastUploadAttachmentReport;
            (int line, int col)? progressCursorPosition;
            long lastPosition;

            public void ReportUploadAttachment(FilePositionInfo fileInfo, UploadStatistics stats)
            {
                var position = fileInfo.ChunkUploadedBytes;
                var length = fileInfo.FileLength;
                // A zero-length file reports 100%; 512 of 2,048 bytes reports 25%.
                var progress = length > 0 ? position / (double)length : 1;
                var consoleReport = string.Format(CultureInfo.InvariantCulture, "Uploaded {0:#,##0}/{1:#,##0} bytes ({2:0%})", position, length, progress);
                // A report identical to the last written text is not written again.
                if (consoleReport != lastUploadAttachmentReport)
                {
                    // Writes run on the thread pool without being awaited, so they can arrive out
                    // of order; a report with fewer bytes than the last written one is dropped.
                    Task.Run(async () =>
                    {
                        // write bytes
                        if (lastPosition > position)
                        {
                            return;
                        }
                        lastPosition = position;

                        var restoreCursorPosition = Console.GetCursorPosition();
                        var addNewLine = false;
                        // On the first report the cursor is remembered and the line ends with a
                        // newline; afterwards the cursor jumps back, overwrites, and returns to
                        // where it was. The tuple's line holds Left and col holds Top, as assigned
                        // from GetCursorPosition.
                        if (!progressCursorPosition.HasValue)
                        {
                            progressCursorPosition = restoreCursorPosition;
                            addNewLine = true;
                        }
                        else
                        {
                            Console.SetCursorPosition(progressCursorPosition.Value.line, progressCursorPosition.Value.col);
                        }
                        await Console.Out.WriteAsync(consoleReport);
                        lastUploadAttachmentReport = consoleReport;
                        if (addNewLine)
                        {
                            await Console.Out.WriteLineAsync();
                        }
                        else
                        {
                            Console.SetCursorPosition(restoreCursorPosition.Left, restoreCursorPosition.Top);
                        }
                    });
                }
            }
        }

        /// <summary>
        /// Uploads an attachment, returns attachment id on success.
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public async Task<string> UploadAttachmentAsync(FileData fileInfo)
        {
            // A file that already has an attachment id is registered and confirmed without
            // uploading again.
            if (!string.IsNullOrEmpty(fileInfo.AttachmentID))
            {
                currentUploader.AddAttachment(fileInfo.AttachmentID);
                return fileInfo.AttachmentID;
            }

            var alias = fileInfo.ResolveAlias();

            // first hook up the stuff we'll need to do verbose operation
            UploadAttachmentCallback cb;
            if (IsVerbose)
            {
                // set up a class to do a little reporting
                await WriteOutputAsync("Uploading '{0}' as '{1}'\r\n", fileInfo.SourceFilePath, alias);
                var reporter = new AttachmentProgressReport();
                cb = reporter.ReportUploadAttachment;
            }
            else
            {
                cb = null;
            }

            UploadAttachmentSession uploadState;
            // An explicit ChunkLength wins, even when null; otherwise the server's chunk length is
            // used. With a length, PickOrCreateSession is given the path and alias; without one, a
            // new session is created and the alias set on it.
            var useChunkLength = chunkLengthSet ? ChunkLength : Settings.ChunkLengthToUpload;
            if (useChunkLength.HasValue)
            {
                uploadState = currentUploader.UploadStateFactory.PickOrCreateSession(fileInfo.SourceFilePath, alias, false);
                uploadState.ChunkLengthInBytes = useChunkLength.Value;
            }
            else
            {
                uploadState = currentUploader.UploadStateFactory.CreateNewSession(fileInfo.SourceFilePath);
                uploadState.FileAlias = alias;
            }

            // Uses CurrentWorker, so this must run inside DoWorkAsync(IClassFactory) where
            // currentUploader is set.
            var attachmentId = await CurrentWorker.UploadAttachmentAsync(uploadState, cb);
            if (cb != null)
            {
                await WriteOutputAsync(Environment.NewLine);
            }

            switch (Mode)
            {
                case ConsoleOutputMode.AttachmentIdOnly:
                    await WriteOutputAsync(attachmentId);
                    break;
                case ConsoleOutputMode.Verbose:
                case ConsoleOutputMode.ExtendedVerbose:
                    await WriteOutputAsync("Attachment uploaded: #{0}", attachmentId);
                    break;
            }

            // Polls until IsProcessed is true; a null IsProcessed counts as done. Anonymous file
            // drops are queried through their own endpoint.
            if (WaitForAttachments.GetValueOrDefault(false))
            {
                // poll for uploaded status
                UploadedAttachmentInfo fileInfoFinal;
                do
                {
                    fileInfoFinal = WorkerMode != WorkerMode.FileDropAnonymous ?
                            await CurrentWorker.GetAttachmentInfoAsync(attachmentId)
                        : await CurrentWorker.GetAttachmentFileDropInfoAsync(attachmentId);
                } while (!(fileInfoFinal.IsProcessed ?? true));
                // The infection check applies only when the server reported a processing state.
                if (fileInfoFinal.IsProcessed.HasValue && fileInfoFinal.IsInfected.GetValueOrDefault(false))
                {
                    throw new TransparentException(string.Format(CultureInfo.InvariantCulture, "Unable to upload file '{0}': content is blocked with error '{1}'. Attachment id is '{2}'.", fileInfo.SourceFilePath, fileInfoFinal.ScanInfoMessage, attachmentId));
                }
            }

            // With no message to send, nothing else confirms the attachment, so it is confirmed
            // here to survive disposal.
            if (NoSend)
            {
                currentUploader.ConfirmAttachment(attachmentId);
            }
            // Storing the id makes DeleteFilesAsync treat the file as uploaded and lets later
            // passes reuse the id instead of uploading again.
            fileInfo.AttachmentID = attachmentId;

            return attachmentId;
        }

        public bool? WaitForAttachments { get; set; }

        /// <summary>
        /// Both paths are made absolute, then compared: folder/a.txt gives a.txt and passes;
        /// folder/../x gives ../x and fails; the folder itself gives "." and fails; a rooted result
        /// means another drive and fails.
        /// </summary>
        private static bool IsPathInsideFolder(string filePath, string folderPath)
        {
            var relative = Path.GetRelativePath(Path.GetFullPath(folderPath), Path.GetFullPath(filePath));
            return relative != "."
                && relative != ".."
                && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal)
                && !Path.IsPathRooted(relative);
        }

        /// <summary>
        /// Only files that received an attachment id are deleted; each delete error is logged
        /// rather than thrown, so the remaining files are still processed.
        /// </summary>
        private async Task DeleteFilesAsync(IEnumerable<FileData> toDelete)
        {
            foreach (var fileInfo in toDelete)
            {
                if (!string.IsNullOrEmpty(fileInfo.AttachmentID))
                {
                    await WriteVerboseAsync("Deleting {0}", fileInfo.SourceFilePath);
                    Utils.ExecuteAndLogError(() => FileUtils.DeleteIfExistsWithLockRetries(fileInfo.SourceFilePath));
                }
            }
        }


        /// <summary>
        /// Read from the provider on every access, so a provider swap, such as SetStaticProvider,
        /// takes effect immediately.
        /// </summary>
        public SharedSettings Settings
        {
            get
            {
                return SettingsProvider.CurrentSettings;
            }
        }
    }
}
