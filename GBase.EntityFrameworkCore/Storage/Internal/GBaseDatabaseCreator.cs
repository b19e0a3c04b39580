/*
 * Gives EF Core's database creation calls their GBase behaviour. Exists tries to open and close
 * the context's connection, HasTables counts rows in the systables catalog, and Create and Delete
 * run CREATE or DROP DATABASE on a separate short-lived connection. The database name comes from
 * the context's connection string and is delimited as an identifier before it goes into the SQL.
 */
using System;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// Creates, drops and inspects the GBase database; CREATE and DROP DATABASE run on a connection
    /// to sysmaster.
    /// </summary>
    internal class GBaseDatabaseCreator : RelationalDatabaseCreator
    {
        private readonly IRelationalConnection _connection;
        private readonly IRawSqlCommandBuilder _rawSqlCommandBuilder;

        public GBaseDatabaseCreator(
            RelationalDatabaseCreatorDependencies dependencies,
            IRawSqlCommandBuilder rawSqlCommandBuilder)
            : base(dependencies)
        {
            _connection = dependencies.Connection;
            _rawSqlCommandBuilder = rawSqlCommandBuilder;
        }

        public override bool Exists()
        {
            // Only a GbsException from opening counts as "does not exist"; other exceptions
            // propagate to the caller.
            try
            {
                _connection.Open();
                _connection.Close();
                return true;
            }
            catch (GbsException)
            {
                return false;
            }
        }

        /// <summary>
        /// Only rows with tabid &gt;= 100 and tabtype 'T' are counted, and any positive count gives
        /// true. The scalar is run through Convert.ToInt64 so that any numeric count type compares
        /// correctly.
        /// </summary>
        public override bool HasTables()
            => Convert.ToInt64(_rawSqlCommandBuilder
                .Build("SELECT COUNT(*) FROM systables WHERE tabid >= 100 AND tabtype = 'T'")
                .ExecuteScalar(new RelationalCommandParameterObject(_connection, null, null, Dependencies.CurrentContext.Context, Dependencies.CommandLogger))) > 0;

        public override void Create() => OnSysmaster($"CREATE DATABASE {DatabaseName} WITH LOG");

        public override void Delete() => OnSysmaster($"DROP DATABASE {DatabaseName}");

        private string DatabaseName
            => Dependencies.SqlGenerationHelper.DelimitIdentifier(new GbsConnectionStringBuilder(_connection.ConnectionString).Database);

        private void OnSysmaster(string sql)
        {
            // A copy of the context's connection string, pointed at sysmaster, is used rather than
            // the context's own connection, which names the database being created or dropped. The
            // using declarations dispose the connection and command when the method returns.
            var builder = new GbsConnectionStringBuilder(_connection.ConnectionString) { Database = "sysmaster" };
            using var connection = new GbsConnection(builder.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.ExecuteNonQuery();
        }
    }
}
