using System;
using System.Threading.Tasks;
using SelveNor.HttpHelpers;
using SelveNor.Settings;

namespace SelveNor.Services
{
    /// <summary>
    /// What an Uploader works with; the factory fills the registered ones.
    /// </summary>
    public class UploaderServices
    {
        /// <summary>
        /// The server and key of the requests; the settings provider's settings when null.
        /// </summary>
        [DependencyInjection]
        public ISelveNorServiceRequestSettings RequestSettings { get; set; }

        [DependencyInjection]
        public IContentEncodingService ContentEncoder { get; set; } = new XmlContentEncodingService();

        /// <summary>
        /// Where chunked uploads keep their state for a resume.
        /// </summary>
        [DependencyInjection]
        public IUploadAttachmentState UploadStateFactory { get; set; }

        /// <summary>
        /// Receives the requests made, with /c:v.
        /// </summary>
        public Func<string, Task> VerboseLogger { get; set; }

        /// <summary>
        /// Don't save the settings after they were read from the server.
        /// </summary>
        public bool NoAutoSaveSettings { get; set; }

        /// <summary>
        /// A failure to read the server's settings is logged and the stored ones are used.
        /// </summary>
        public bool TolerateReadSettingsFailure { get; set; }

        public SharedSettings CreateNewSettings()
        {
            return new SharedSettings();
        }
    }
}
