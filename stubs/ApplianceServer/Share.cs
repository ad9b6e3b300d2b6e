// Stand-in appliance: a sync share's state (folders, files, pending uploads, change log).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace ApplianceServer
{
    public class Share
    {
        private int logCount;

        public string Id { get; set; }

        public string Name { get; set; }

        public string Owner { get; set; }

        public string RootId { get; set; }

        public Dictionary<string, ShareItem> Folders { get; } = new Dictionary<string, ShareItem>();

        public Dictionary<string, ShareItem> Files { get; } = new Dictionary<string, ShareItem>();

        public Dictionary<string, ShareUpload> Uploads { get; } = new Dictionary<string, ShareUpload>();

        /// <summary>
        /// &lt;entry&gt; elements; ids ("yyyyMMdd-000001") sort in the order of the changes.
        /// </summary>
        public List<XElement> Log { get; } = new List<XElement>();

        /// <summary>
        /// The folder of an id ("root" is the top one) or null.
        /// </summary>
        public ShareItem Folder(string id)
        {
            return Folders.GetValueOrDefault(id == "root" ? RootId : id);
        }

        /// <summary>
        /// The folder and every folder under it.
        /// </summary>
        public IEnumerable<ShareItem> Subtree(ShareItem folder)
        {
            return new[] { folder }.Concat(Folders.Values.Where(f => f.ParentId == folder.Id).SelectMany(Subtree));
        }

        public void AddLog(string action, string type, string folderId, string fileId = null, string item = null, string item2 = null)
        {
            var id = string.Format(CultureInfo.InvariantCulture, "{0:yyyyMMdd}-{1:D6}", DateTime.UtcNow, ++logCount);
            Log.Add(new XElement("entry", new XElement("id", id), new XElement("action", action), new XElement("type", type),
                Optional("folder_id", folderId), Optional("file_id", fileId), Optional("item", item), Optional("item2", item2)));
        }

        public static XElement Optional(string name, object value)
        {
            return value == null ? null : new XElement(name, value);
        }
    }

    /// <summary>
    /// A folder or a file (ParentId: the folder it is in); deleted ones stay until purged.
    /// </summary>
    public class ShareItem
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string ParentId { get; set; }

        public bool Deleted { get; set; }

        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        public byte[] Content { get; set; }

        /// <summary>
        /// SHA-256 of Content, lowercase hex.
        /// </summary>
        public string Checksum { get; set; }
    }

    /// <summary>
    /// An upload of a new file (Name into FolderId) or of a new version of FileId.
    /// </summary>
    public class ShareUpload
    {
        public string FolderId { get; set; }

        public string FileId { get; set; }

        public string Name { get; set; }

        public Dictionary<int, byte[]> Chunks { get; } = new Dictionary<int, byte[]>();
    }
}
