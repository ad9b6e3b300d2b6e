using System;

namespace SelveNor
{
    /// <summary>
    /// Creates the program's services: registered instances, registered implementation types or
    /// plain instances of the asked type, with [DependencyInjection] properties filled.
    /// </summary>
    public interface IClassFactory
    {
        T CreatePolicy<T>();

        /// <summary>
        /// Every later CreatePolicy&lt;T&gt; returns this instance.
        /// </summary>
        void Register<T>(T instance);

        /// <summary>
        /// Every later CreatePolicy&lt;TInterface&gt; creates a TImplementation.
        /// </summary>
        void Register<TInterface, TImplementation>() where TImplementation : TInterface;

        /// <summary>
        /// Runs on each new instance of T, or of a class implementing the interface T.
        /// </summary>
        void RegisterInitializer<T>(Action<IClassFactory, T> initializer);
    }
}
