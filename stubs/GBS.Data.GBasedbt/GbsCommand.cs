// Stand-in for the GBase 8s driver's command: runs GBase SQL on the stand-in server through Npgsql,
// first rewriting the GBase constructs that PostgreSQL spells differently and that no SQL function
// in stubs/catalog.sql can cover.
using System;
using System.Data;
using System.Data.Common;
using System.Text.RegularExpressions;
using Npgsql;

namespace GBS.Data.GBasedbt
{
    public class GbsCommand : DbCommand
    {
        // Type names become PostgreSQL's in lower case, so a quoted column named after a type
        // still matches the column that the DDL created.
        private static readonly (Regex Pattern, string Replacement)[] _rewrites =
        {
            (new Regex(@"\bDATETIME\s*\(([^)]*)\)\s*YEAR\s+TO\s+\w+(\s*\(\d\))?", RegexOptions.IgnoreCase), "TIMESTAMP '$1'"),
            (new Regex(@"\bDATETIME\s+YEAR\s+TO\s+FRACTION\s*\((\d)\)", RegexOptions.IgnoreCase), "TIMESTAMP($1)"),
            (new Regex(@"\bDATETIME\s+YEAR\s+TO\s+(FRACTION|\w+)", RegexOptions.IgnoreCase), "TIMESTAMP(0)"),
            (new Regex(@"\bINTERVAL\s*\((\d+)\)\s*(\w+)\s+TO\s+\w+", RegexOptions.IgnoreCase), "INTERVAL '$1 $2'"),
            (new Regex(@"\b(LVARCHAR|NVARCHAR)\b", RegexOptions.IgnoreCase), "varchar"),
            (new Regex(@"\bNCHAR\b", RegexOptions.IgnoreCase), "char"),
            (new Regex(@"\bSMALLFLOAT\b", RegexOptions.IgnoreCase), "real"),
            (new Regex(@"\bSERIAL8\b", RegexOptions.IgnoreCase), "bigserial"),
            (new Regex(@"\bMONEY\b", RegexOptions.IgnoreCase), "numeric"),
            (new Regex(@"\b(BYTE|BLOB)\b", RegexOptions.IgnoreCase), "bytea"),
            (new Regex(@"\bCLOB\b", RegexOptions.IgnoreCase), "text"),
            (new Regex(@"\bGUID\b", RegexOptions.IgnoreCase), "uuid"),
            (new Regex(@"\bTODAY\b", RegexOptions.IgnoreCase), "CURRENT_DATE"),
            (new Regex(@"\b(SYSDATE|CURRENT(?!\s+OF\b))\b", RegexOptions.IgnoreCase), "LOCALTIMESTAMP"),
            (new Regex(@"\bWITH\s+(BUFFERED\s+)?LOG\b", RegexOptions.IgnoreCase), ""),
        };

        private static readonly Regex _stringLiteral = new("('(?:[^']|'')*')");

        private static readonly Regex _selectFirst = new(@"^\s*SELECT\s+FIRST\s+(\d+)\s+(.*?);?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        private readonly NpgsqlCommand _inner = new();
        private GbsConnection _connection;
        private GbsTransaction _transaction;

        public override string CommandText { get; set; } = string.Empty;

        public override int CommandTimeout { get => _inner.CommandTimeout; set => _inner.CommandTimeout = value; }

        public override CommandType CommandType { get => _inner.CommandType; set => _inner.CommandType = value; }

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get => _inner.UpdatedRowSource; set => _inner.UpdatedRowSource = value; }

        protected override DbConnection DbConnection
        {
            get => _connection;
            set
            {
                _connection = (GbsConnection)value;
                _inner.Connection = _connection?.Inner;
            }
        }

        protected override DbParameterCollection DbParameterCollection => _inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => _transaction;
            set
            {
                _transaction = (GbsTransaction)value;
                _inner.Transaction = _transaction?.Inner;
            }
        }

        /// <summary>
        /// The GBase SQL as the stand-in server runs it.
        /// </summary>
        public static string Rewrite(string sql)
        {
            // String literals (the odd pieces) are kept as they are.
            var pieces = _stringLiteral.Split(sql);
            for (var i = 0; i < pieces.Length; i += 2)
            {
                foreach (var (pattern, replacement) in _rewrites)
                {
                    pieces[i] = pattern.Replace(pieces[i], replacement);
                }
            }
            return _selectFirst.Replace(string.Concat(pieces), "SELECT $2 LIMIT $1");
        }

        public override void Cancel() => _inner.Cancel();

        public override int ExecuteNonQuery() => GbsException.Wrap(() => Prepared().ExecuteNonQuery());

        public override object ExecuteScalar() => GbsException.Wrap(() => Prepared().ExecuteScalar());

        /// <summary>
        /// Prepare is empty in this stub, so nothing is prepared; the GBase driver's Prepare
        /// prepares the statement on its server.
        /// </summary>
        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter() => new GbsParameter();

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
            => GbsException.Wrap(() => Prepared().ExecuteReader(behavior));

        /// <summary>
        /// Each execution here rewrites CommandText into PostgreSQL SQL and runs it through Npgsql.
        /// The GBase driver instead sends the text unchanged to a GBase server.
        /// </summary>
        private NpgsqlCommand Prepared()
        {
            _inner.CommandText = Rewrite(CommandText);
            return _inner;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
