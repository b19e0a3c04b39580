// Stand-in for the GBase 8s driver's connection string builder. Host, Service, Database, UID and
// Pwd become Npgsql's host, port, database, user and password; the other keys are kept in the
// string and have no effect.
using System.Data.Common;
using Npgsql;

namespace GBS.Data.GBasedbt
{
    public class GbsConnectionStringBuilder : DbConnectionStringBuilder
    {
        public GbsConnectionStringBuilder()
        {
        }

        public GbsConnectionStringBuilder(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string Host { get => Get(nameof(Host)); set => this[nameof(Host)] = value; }
        public string Service { get => Get(nameof(Service)); set => this[nameof(Service)] = value; }
        public string Server { get => Get(nameof(Server)); set => this[nameof(Server)] = value; }
        public string Database { get => Get(nameof(Database)); set => this[nameof(Database)] = value; }
        public string UID { get => Get(nameof(UID)); set => this[nameof(UID)] = value; }
        public string Pwd { get => Get(nameof(Pwd)); set => this[nameof(Pwd)] = value; }
        public string DbLocale { get => Get(nameof(DbLocale)); set => this[nameof(DbLocale)] = value; }
        public string ClientLocale { get => Get(nameof(ClientLocale)); set => this[nameof(ClientLocale)] = value; }

        private string Get(string key) => TryGetValue(key, out var value) ? value?.ToString() : null;

        internal string ToNpgsql()
        {
            var npgsql = new NpgsqlConnectionStringBuilder
            {
                Host = Host,
                Database = Database,
                Username = UID,
                Password = Pwd,
            };
            if (int.TryParse(Service, out var port))
            {
                npgsql.Port = port;
            }
            return npgsql.ConnectionString;
        }
    }
}
