// Stand-in for the GBase 8s driver's connection: opens an Npgsql connection to the stand-in server
// (stubs/start-server.sh) from a GBase connection string.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace GBS.Data.GBasedbt
{
    public class GbsConnection : DbConnection
    {
        private string _connectionString = string.Empty;

        public GbsConnection()
        {
        }

        public GbsConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal NpgsqlConnection Inner { get; private set; } = new();

        public override string ConnectionString
        {
            get => _connectionString;
            set
            {
                _connectionString = value ?? string.Empty;
                Inner.ConnectionString = new GbsConnectionStringBuilder(_connectionString).ToNpgsql();
            }
        }

        public override string Database => new GbsConnectionStringBuilder(_connectionString).Database ?? string.Empty;

        public override string DataSource => new GbsConnectionStringBuilder(_connectionString).Server ?? string.Empty;

        /// <summary>
        /// This gives the PostgreSQL server's version string, whereas the GBase driver reports the
        /// GBase server's version.
        /// </summary>
        public override string ServerVersion => Inner.ServerVersion;

        public override ConnectionState State => Inner.State;

        public override void Open() => GbsException.Wrap(() => { Inner.Open(); return 0; });

        public override void Close() => Inner.Close();

        public override void ChangeDatabase(string databaseName) => Inner.ChangeDatabase(databaseName);

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
            => GbsException.Wrap(() => new GbsTransaction(this, Inner.BeginTransaction(isolationLevel)));

        protected override DbCommand CreateDbCommand() => new GbsCommand { Connection = this };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
