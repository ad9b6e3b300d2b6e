/*
 * Picks which class-factory bootstrapper the command line should use. A process-wide instance
 * holds a default bootstrapper plus named alternatives, and GetBootstrapper scans the arguments
 * for a /bootstrapper:key switch to choose among them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelveNor
{
    public class CliBootstrapSupport
    {
        private static CliBootstrapSupport instance;
        public static CliBootstrapSupport Instance
        {
            get
            {
                // Created lazily on first read with a CliBootstrapper default, then cached; a
                // value assigned through the setter replaces it.
                var result = instance ?? new CliBootstrapSupport(new CliBootstrapper());
                instance = result;
                return result;
            }
            set
            {
                instance = value;
            }
        }

        private readonly Dictionary<string, IClassFactoryBootstrapper> bootstrappers = new Dictionary<string, IClassFactoryBootstrapper>();

        public IClassFactoryBootstrapper Bootstrapper { get; }

        public CliBootstrapSupport(IClassFactoryBootstrapper bootstrapper)
        {
            this.Bootstrapper = bootstrapper;
        }

        public void Register(string key, IClassFactoryBootstrapper bootstrapper)
        {
            // Indexer assignment, so registering an existing key replaces the earlier bootstrapper
            // instead of throwing.
            bootstrappers[key] = bootstrapper;
        }

        public IClassFactoryBootstrapper GetBootstrapper(string[] args)
        {
            if (args != null)
            {
                foreach (var arg in args)
                {
                    var parser = new ParameterParser(arg);
                    // The first argument that parses as a switch named exactly "bootstrapper"
                    // decides, and later arguments are not examined; e.g. "/bootstrapper:win"
                    // gives key "win".
                    if (parser.Parse() && parser.ParameterName == "bootstrapper")
                    {
                        var key = parser.ParameterValue;
                        if (!bootstrappers.ContainsKey(key))
                        {
                            throw new InvalidOperationException(ParameterParser.Format("Unknown bootstrapper '{0}', available {1}", key, string.Join(", ", bootstrappers.Keys)));
                        }
                        return bootstrappers[key];
                    }
                }
            }

            // Null args, or no matching switch, falls back to the bootstrapper passed to the
            // constructor.
            return this.Bootstrapper;
        }
    }
}
