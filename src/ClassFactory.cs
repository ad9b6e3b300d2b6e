/*
 * Holds the program-wide factory that services register into and that builds objects on request.
 * Bootstrap makes a fresh factory, runs each bootstrapper's dependencies depth-first, then its
 * services in three passes, and only then publishes it as Instance. A type key is registered
 * either to a ready object or to an implementation type, never both. Create returns a registered
 * object as is; otherwise it activates the mapped or requested type, fills its marked properties
 * through Create, then runs matching initializers. One lock guards the three collections, while
 * activation and initializers run outside it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SelveNor
{
    /// <summary>
    /// The program's class factory. Instance is the one that Bootstrap built.
    /// </summary>
    public class ClassFactory : IClassFactory
    {
        /// <summary>
        /// Null until the getter first runs or Bootstrap finishes; Shutdown sets it back to null.
        /// </summary>
        private static IClassFactory instance;

        /// <summary>
        /// Ready objects keyed by the requested type; Create returns them without injection or
        /// initializers.
        /// </summary>
        private readonly Dictionary<Type, object> instances = new Dictionary<Type, object>();
        /// <summary>
        /// Requested type to implementation type; each Register overload removes the key from the
        /// other dictionary, so a key lives in only one of them.
        /// </summary>
        private readonly Dictionary<Type, Type> types = new Dictionary<Type, Type>();
        /// <summary>
        /// A list rather than a dictionary, so several initializers for one type are all kept and
        /// run in registration order.
        /// </summary>
        private readonly List<KeyValuePair<Type, Action<IClassFactory, object>>> initializers = new List<KeyValuePair<Type, Action<IClassFactory, object>>>();
        private readonly object sync = new object();

        /// <summary>
        /// An empty factory is made on first read when nothing was bootstrapped.
        /// </summary>
        public static IClassFactory Instance
        {
            // A factory made here has no registrations, so its Create only activates concrete
            // types.
            get { return instance ??= new ClassFactory(); }
            set { instance = value; }
        }

        /// <summary>
        /// Builds a new Instance from the bootstrapper: its Dependencies first (each bootstrapped
        /// the same way), then its services' Preregister, Register and Load.
        /// </summary>
        public static void Bootstrap(IClassFactoryBootstrapper bootstrapper)
        {
            // Services register on this new factory through Run, and Instance is replaced only
            // after every Load returns; if a pass throws, Instance keeps its earlier value.
            var factory = new ClassFactory();
            factory.Run(bootstrapper);
            Instance = factory;
        }

        private void Run(IClassFactoryBootstrapper bootstrapper)
        {
            // Dependencies run first, so their registrations are already in place when this
            // bootstrapper's services register, and a later registration of the same type replaces
            // theirs.
            foreach (var dependency in Utils.EmptyIfNull(bootstrapper.Dependencies))
            {
                Run(dependency);
            }

            // ToList enumerates the services once; every Preregister runs before any Register, and
            // every Register before any Load, so Load can resolve what any service registered.
            var services = Utils.EmptyIfNull(bootstrapper.AllFactoryAssemblyServices).ToList();
            services.ForEach(s => s.Preregister());
            services.ForEach(s => s.Register(this));
            services.ForEach(s => s.Load(this));
        }

        /// <summary>
        /// Disposes the registered instances, then resets Instance.
        /// </summary>
        public static void Shutdown()
        {
            // Only a ClassFactory tracks instances; any other factory assigned through the setter
            // is just dropped.
            if (instance is ClassFactory factory)
            {
                factory.DisposeAll();
            }
            instance = null;
        }

        private void DisposeAll()
        {
            List<IDisposable> toDispose;
            lock (sync)
            {
                // Distinct makes one object registered under several types disposed once; Dispose
                // calls run after the lock is released.
                toDispose = instances.Values.OfType<IDisposable>().Distinct().ToList();
                instances.Clear();
            }
            foreach (var disposable in toDispose)
            {
                Utils.ExecuteAndLogError(disposable.Dispose);
            }
        }

        public static void Create<T>(out T value)
        {
            value = Instance.CreatePolicy<T>();
        }

        /// <summary>
        /// A factory with a copy of this one's registrations; later registrations on either one
        /// don't reach the other.
        /// </summary>
        public ClassFactory Clone()
        {
            // The clone gets new dictionaries but the same registered objects, so both factories
            // return the same instances for those types.
            var clone = new ClassFactory();
            lock (sync)
            {
                foreach (var pair in instances)
                {
                    clone.instances[pair.Key] = pair.Value;
                }
                foreach (var pair in types)
                {
                    clone.types[pair.Key] = pair.Value;
                }
                clone.initializers.AddRange(initializers);
            }
            return clone;
        }

        public void Register<T>(T instance)
        {
            lock (sync)
            {
                types.Remove(typeof(T));
                instances[typeof(T)] = instance;
            }
        }

        public void Register<TInterface, TImplementation>() where TImplementation : TInterface
        {
            lock (sync)
            {
                // Create checks instances first, so without this removal a ready object would keep
                // hiding the new type mapping.
                instances.Remove(typeof(TInterface));
                types[typeof(TInterface)] = typeof(TImplementation);
            }
        }

        public void RegisterInitializer<T>(Action<IClassFactory, T> initializer)
        {
            lock (sync)
            {
                // Wraps the typed delegate with a cast so initializers of all types fit one list
                // keyed by T.
                initializers.Add(new KeyValuePair<Type, Action<IClassFactory, object>>(typeof(T), (f, o) => initializer(f, (T)o)));
            }
        }

        public T CreatePolicy<T>()
        {
            return (T)Create(typeof(T));
        }

        private bool IsRegistered(Type type)
        {
            lock (sync)
            {
                return instances.ContainsKey(type) || types.ContainsKey(type);
            }
        }

        private object Create(Type type)
        {
            Type implementation;
            lock (sync)
            {
                // A registered object is returned directly: no properties are injected and no
                // initializers run.
                if (instances.TryGetValue(type, out var registered))
                {
                    return registered;
                }
                if (!types.TryGetValue(type, out implementation))
                {
                    // An unmapped type is activated as itself.
                    implementation = type;
                }
            }

            if (implementation.IsInterface || implementation.IsAbstract)
            {
                throw new InvalidOperationException(Utils.FormatInvariant($"No implementation of {type.FullName} is registered"));
            }

            // True lets a non-public parameterless constructor be used; a type with no
            // parameterless constructor makes Activator throw.
            var result = Activator.CreateInstance(implementation, true);
            foreach (var property in implementation.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                // Only writable, marked properties whose type is registered are set, each through
                // a nested Create; others keep their default.
                if (property.CanWrite && property.GetCustomAttribute<DependencyInjectionAttribute>() != null && IsRegistered(property.PropertyType))
                {
                    property.SetValue(result, Create(property.PropertyType));
                }
            }

            List<KeyValuePair<Type, Action<IClassFactory, object>>> toRun;
            lock (sync)
            {
                // Matches an initializer keyed by the exact requested type, or by any interface
                // the result implements; e.g. Create(IFoo) mapped to Foo : IFoo, IBar runs those
                // of IFoo and IBar but not one keyed by Foo.
                toRun = initializers.Where(i => i.Key == type || (i.Key.IsInterface && i.Key.IsInstanceOfType(result))).ToList();
            }
            // Initializers run outside the lock, so they may call back into this factory.
            foreach (var initializer in toRun)
            {
                initializer.Value(this, result);
            }
            return result;
        }
    }
}
