using System;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;

namespace SelveNor.FileSystem
{
    /// <summary>
    /// Keeps one piece of a folder's sync state in a file of the folder named by the extension
    /// (".lf..."); the sync never uploads these files.
    /// </summary>
    public class LocalInfoSerializerHelper<T> where T : class
    {
        private readonly string extension;
        private readonly DataContractSerializer serializer = new DataContractSerializer(typeof(T));

        public LocalInfoSerializerHelper(string extension)
        {
            this.extension = extension;
        }

        /// <summary>
        /// The stored state, or null when there is none or it can't be read.
        /// </summary>
        public T Load(string folderPath)
        {
            var path = Path.Combine(folderPath, extension);
            if (!File.Exists(path))
            {
                return null;
            }
            try
            {
                using (var stream = File.OpenRead(path))
                {
                    return (T)serializer.ReadObject(stream);
                }
            }
            catch (Exception ex) when (ex is SerializationException || ex is XmlException || ex is IOException)
            {
                Utils.Trace(ex);
                return null;
            }
        }

        /// <summary>
        /// Writes a temporary file first, so a reader sees the old state or the new one.
        /// </summary>
        public void Save(string folderPath, T data)
        {
            var path = Path.Combine(folderPath, extension);
            var temp = path + ".tmp";
            using (var stream = File.Create(temp))
            {
                serializer.WriteObject(stream, data);
            }
            File.Move(temp, path, true);
        }
    }
}
