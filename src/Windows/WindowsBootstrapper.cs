using System.Collections.Generic;

namespace SelveNor.Windows
{
    /// <summary>
    /// The platform's services: settings, HTTP content, uploads, the local file system and the
    /// browser sign-in.
    /// </summary>
    public class WindowsBootstrapper : IClassFactoryBootstrapper
    {
        public IEnumerable<IClassFactoryBootstrapper> Dependencies
        {
            get
            {
                yield break;
            }
        }

        public IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices
        {
            get
            {
                yield return new WindowsServicesRegistrator();
            }
        }
    }
}
