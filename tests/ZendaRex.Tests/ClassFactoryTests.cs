/*
 * Checks ClassFactory from the outside: type and instance registrations, initializers, property
 * injection, cloning, and the static bootstrap with its shutdown. The nested types are fixtures
 * only. Service writes each call into a shared log, so the test can assert the order in which
 * Bootstrap drives the phases. Bootstrapper only hands over dependency bootstrappers and services.
 */
using System.Collections.Generic;
using SelveNor;
using Xunit;

namespace ZendaRex.Tests
{
    public class ClassFactoryTests
    {
        public interface IPart
        {
            string Name { get; set; }
        }

        public class Part : IPart
        {
            public string Name { get; set; }
        }

        public class OtherPart : IPart
        {
            public string Name { get; set; } = "other";
        }

        public interface IUnregistered
        {
        }

        /// <summary>
        /// Consumer is requested without being registered, so the test expects a concrete class to
        /// be built directly and only its [DependencyInjection] properties to be filled.
        /// </summary>
        public class Consumer
        {
            [DependencyInjection]
            public IPart Part { get; set; }

            /// <summary>
            /// Nothing is registered for IUnregistered, and the test expects this property to stay
            /// null rather than the creation to fail.
            /// </summary>
            [DependencyInjection]
            public IUnregistered Kept { get; set; }

            public IPart NotInjected { get; set; }
        }

        private sealed class Service : IClassFactoryAssemblyService
        {
            private readonly List<string> log;
            private readonly string name;

            public Service(List<string> log, string name)
            {
                this.log = log;
                this.name = name;
            }

            public void Preregister() => log.Add(name + ".pre");

            public void Register(IClassFactory factory)
            {
                log.Add(name + ".register");
                factory.Register<IPart>(new Part { Name = name });
            }

            public void Load(IClassFactory factory) => log.Add(name + ".load");
        }

        private sealed class Bootstrapper : IClassFactoryBootstrapper
        {
            public IEnumerable<IClassFactoryBootstrapper> Dependencies { get; set; } = new IClassFactoryBootstrapper[0];

            public IEnumerable<IClassFactoryAssemblyService> AllFactoryAssemblyServices { get; set; }
        }

        [Fact]
        public void RegistrationsInjectionAndInitializers()
        {
            var factory = new ClassFactory();
            // An empty factory throws InvalidOperationException for an interface it does not know.
            Assert.Throws<System.InvalidOperationException>(() => factory.CreatePolicy<IPart>());

            factory.Register<IPart, Part>();
            // Name starts null, so the initializer gives "+init". A type registration builds a new
            // Part on each call, hence NotSame below.
            factory.RegisterInitializer<IPart>((f, p) => p.Name += "+init");
            var first = factory.CreatePolicy<IPart>();
            Assert.IsType<Part>(first);
            Assert.Equal("+init", first.Name);
            Assert.NotSame(first, factory.CreatePolicy<IPart>());

            var marker = new Part();
            var consumer = factory.CreatePolicy<Consumer>();
            Assert.IsType<Part>(consumer.Part);
            Assert.Null(consumer.Kept);
            Assert.Null(consumer.NotInjected);

            // The clone is taken before the later registrations, and each side keeps its own
            // registrations. The clone keeps the initializer, so OtherPart's "other" becomes
            // "other+init". The instance registered on the original comes back as is, with its
            // Name still null, so initializers are not run on registered instances.
            var clone = factory.Clone();
            factory.Register<IPart>(marker);
            clone.Register<IPart, OtherPart>();
            Assert.Same(marker, factory.CreatePolicy<IPart>());
            Assert.Null(marker.Name);
            Assert.Equal("other+init", clone.CreatePolicy<IPart>().Name);
        }

        [Fact]
        public void BootstrapRunsDependenciesFirstThenEachPhase()
        {
            var log = new List<string>();
            var dependency = new Bootstrapper { AllFactoryAssemblyServices = new[] { new Service(log, "dep") } };
            var main = new Bootstrapper
            {
                Dependencies = new[] { dependency },
                AllFactoryAssemblyServices = new[] { new Service(log, "a"), new Service(log, "b") },
            };
            ClassFactory.Bootstrap(main);
            try
            {
                // Each dependency bootstrapper runs all three phases before the main one does.
                // Within the main one, every service finishes a phase before any service starts
                // the next, in list order.
                Assert.Equal(new[] { "dep.pre", "dep.register", "dep.load", "a.pre", "b.pre", "a.register", "b.register", "a.load", "b.load" }, log);
                // Both a and b register an IPart instance; b registers last, and its instance is
                // the one returned.
                Assert.Equal("b", ClassFactory.Instance.CreatePolicy<IPart>().Name);
            }
            finally
            {
                // Shutdown runs in finally so that later tests start without the static instance.
                // After it, Instance no longer resolves IPart.
                ClassFactory.Shutdown();
            }
            Assert.Throws<System.InvalidOperationException>(() => ClassFactory.Instance.CreatePolicy<IPart>());
        }
    }
}
