using System.Collections.Generic;

namespace SelveNor
{
    /// <summary>
    /// A startup configuration: its dependencies are bootstrapped first, then its services.
    /// </summary>
    public interface IClassFactoryBootstrapper
    {
        IEnumerable<IClassFactoryBootstrapper> Dependencies { get; }

        IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices { get; }
    }
}
