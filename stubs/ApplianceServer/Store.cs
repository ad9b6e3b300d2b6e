// Stand-in appliance: its in-memory state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace ApplianceServer
{
    public class Store
    {
        private long nextId;

        public Store(ServerConfig config)
        {
            Config = config;
        }

        public ServerConfig Config { get; }

        public object Sync { get; } = new object();

        public Account FindByKey(string key)
        {
            return Config.Accounts.FirstOrDefault(a => a.ApiKey == key);
        }

        public Account FindByEmail(string email)
        {
            return Config.Accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A new id, unique in this run.
        /// </summary>
        public string NewId()
        {
            return Interlocked.Increment(ref nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
