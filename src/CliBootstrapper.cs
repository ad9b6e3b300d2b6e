/*
 * Default bootstrapper for the command-line tool: it declares a Windows bootstrapper as its
 * dependency and one registrator for factory services, creating new instances on each enumeration.
 */
using SelveNor.Windows;
using System.Collections.Generic;

namespace SelveNor
{
    internal class CliBootstrapper : IClassFactoryBootstrapper
    {
        public IEnumerable<IClassFactoryBootstrapper> Dependencies
        {
            get
            {
                yield return new WindowsBootstrapper();
            }
        }

        public IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices
        {
            get
            {
                yield return new SyncClassFactoryRegistrator();
            }
        }
    }
}
