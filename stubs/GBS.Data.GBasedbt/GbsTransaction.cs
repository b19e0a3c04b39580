// Stand-in for the GBase 8s driver's transaction: an Npgsql transaction that belongs to its
// GbsConnection.
using System.Data;
using System.Data.Common;
using Npgsql;

namespace GBS.Data.GBasedbt
{
    public class GbsTransaction : DbTransaction
    {
        private readonly GbsConnection _connection;

        internal GbsTransaction(GbsConnection connection, NpgsqlTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        internal NpgsqlTransaction Inner { get; }

        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;

        protected override DbConnection DbConnection => _connection;

        public override void Commit() => GbsException.Wrap(() => { Inner.Commit(); return 0; });

        public override void Rollback() => Inner.Rollback();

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
