/*
 * Maps each platform interface to its implementing class in the class factory. Only Register does
 * any work; Preregister and Load leave the factory unchanged.
 */
using SelveNor.FileSystem;
using SelveNor.Fta;
using SelveNor.HttpHelpers;
using SelveNor.Services;
using SelveNor.Services.XmlServices;
using SelveNor.Settings;
using SelveNor.Wcf;

namespace SelveNor.Windows
{
    /// <summary>
    /// Registers the platform's services for WindowsBootstrapper.
    /// </summary>
    internal class WindowsServicesRegistrator : IClassFactoryAssemblyService
    {
        public void Preregister()
        {
        }

        public void Register(IClassFactory factory)
        {
            factory.Register<IEnvironmentInformation, GenericEnvironmentInformation>();
            factory.Register<ISettingsProvider, SettingsProvider>();
            factory.Register<IContentEncodingService, XmlContentEncodingService>();
            factory.Register<IUploadInterface, BinaryUploadInterface>();
            // Upload progress is kept in XML session records that can be resumed when the source
            // file is unchanged.
            factory.Register<IUploadAttachmentState, UploadSessionStorageXml>();
            factory.Register<ILocalFileSystem, LocalFileSystem>();
            // The API key is obtained through the default browser, which calls back to a loopback
            // listener.
            factory.Register<ISessionApiKeyProvider, BrowserSessionApiKeyProvider>();
        }

        public void Load(IClassFactory factory)
        {
        }
    }
}
