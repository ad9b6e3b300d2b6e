/*
 * PickOrCreateSession resumes from a stored record when that is allowed and the record is still
 * valid, and otherwise starts afresh. SaveSession writes the record that a later lookup finds,
 * while DropAttachment removes records by attachment id rather than by path and alias. Every
 * session handed out, stored or new, passes through Start so that OnSessionStarted sees it. All
 * reads, writes and deletes share one static lock across instances.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using SelveNor.Fta;

namespace SelveNor.Services.XmlServices
{
    /// <summary>
    /// Keeps each started chunked upload in an XML file of Folder, named after the file's path
    /// and alias; a stored session counts only while the file keeps its length and time.
    /// </summary>
    public class UploadSessionStorageXml : IUploadAttachmentState
    {
        // Parallel uploads write, read and delete their session files in the same folder.
        private static readonly object FolderLock = new object();

        /// <summary>
        /// Called with each session that starts.
        /// </summary>
        public Action<UploadAttachmentSession> OnSessionStarted { get; set; }

        /// <summary>
        /// DoNotVerify returns the path even when the folder does not exist yet; SaveSession
        /// creates it. Changing Folder after saving leaves earlier records out of reach of Load and
        /// DropAttachment.
        /// </summary>
        public string Folder { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify), "ZendaRex", "uploads");

        public UploadAttachmentSession CreateNewSession(string filePath)
        {
            // No stored record is looked up. Concatenating a null alias adds nothing to the key,
            // so this session is saved under the same file as the alias "".
            return Start(new UploadAttachmentSession { FilePath = filePath });
        }

        public UploadAttachmentSession PickOrCreateSession(string filePath, string alias, bool stateless)
        {
            // A stateless call skips the lookup entirely, so a stale record is not deleted here
            // either.
            var stored = stateless ? null : Load(filePath, alias);
            return Start(stored ?? new UploadAttachmentSession { FilePath = filePath, FileAlias = alias, IsStatelessUpload = stateless });
        }

        public void SaveSession(UploadAttachmentSession session)
        {
            // Stateless sessions leave no record, so they can never be resumed.
            if (session.IsStatelessUpload)
            {
                return;
            }
            // The source file must exist, because FileInfo.Length throws FileNotFoundException
            // otherwise.
            var file = new FileInfo(session.FilePath);
            lock (FolderLock)
            {
                Directory.CreateDirectory(Folder);
                // Saving again for the same path and alias overwrites the record. The UTC ticks
                // are stored so that Load can compare them exactly.
                new XElement("session",
                    new XElement("attachment_id", session.AttachmentId),
                    new XElement("chunk_length", session.StartedChunkLength),
                    new XElement("file_length", file.Length),
                    new XElement("file_time", file.LastWriteTimeUtc.Ticks)).Save(GetPath(session.FilePath, session.FileAlias));
            }
        }

        public void DropAttachment(string attachmentId)
        {
            lock (FolderLock)
            {
                if (!Directory.Exists(Folder))
                {
                    return;
                }
                // File names are hashes of path and alias, so finding an id means reading every
                // record. Each match is deleted, for example the same id saved under two aliases.
                // Every .xml file here must parse, or XElement.Load throws.
                foreach (var path in Directory.GetFiles(Folder, "*.xml"))
                {
                    if ((string)XElement.Load(path).Element("attachment_id") == attachmentId)
                    {
                        File.Delete(path);
                    }
                }
            }
        }

        private UploadAttachmentSession Start(UploadAttachmentSession session)
        {
            OnSessionStarted?.Invoke(session);
            return session;
        }

        private UploadAttachmentSession Load(string filePath, string alias)
        {
            lock (FolderLock)
            {
                var path = GetPath(filePath, alias);
                if (!File.Exists(path))
                {
                    return null;
                }
                var stored = XElement.Load(path);
                var file = new FileInfo(filePath);
                // Both values must match. For example, a record of 1048576 bytes checked against a
                // file that now has 1048600 bytes is deleted, and the caller starts a new session.
                // A record missing either element makes the long cast throw.
                if ((long)stored.Element("file_length") != file.Length || (long)stored.Element("file_time") != file.LastWriteTimeUtc.Ticks)
                {
                    File.Delete(path);
                    return null;
                }
                // The returned session has IsStatelessUpload false, which matches the only path
                // that reaches Load.
                return new UploadAttachmentSession
                {
                    FilePath = filePath,
                    FileAlias = alias,
                    AttachmentId = (string)stored.Element("attachment_id"),
                    StartedChunkLength = (long)stored.Element("chunk_length"),
                };
            }
        }

        private string GetPath(string filePath, string alias)
        {
            // The full path makes relative and absolute forms of one file map to the same record.
            // Letter case is kept, so paths that differ only in case give different records.
            var key = Encoding.UTF8.GetBytes(Path.GetFullPath(filePath) + "|" + alias);
            // The SHA-256 hash becomes 64 uppercase hex characters, which gives a valid file name
            // whatever the path contains.
            return Path.Combine(Folder, Convert.ToHexString(SHA256.HashData(key)) + ".xml");
        }
    }
}
