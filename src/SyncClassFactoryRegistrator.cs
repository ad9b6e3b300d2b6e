/*
 * Class-factory assembly service whose only work is registering LocalFolderInfoProvider during
 * Register; Load and Preregister do nothing.
 */
using SelveNor.FileSystem;
using SelveNor.Windows;

namespace SelveNor
{
    internal class SyncClassFactoryRegistrator : IClassFactoryAssemblyService
    {
        public void Load(IClassFactory factory)
        {
        }

        public void Preregister()
        {
        }

        public void Register(IClassFactory factory)
        {
            LocalFolderInfoProvider.Register(factory);
        }
    }
}
