/*
 * Supplies EF Core's relational connection for GBase, creating a GbsConnection from the validated
 * connection string.
 */
using System.Data.Common;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// The context's connection to GBase, made as a GbsConnection.
    /// </summary>
    internal class GBaseRelationalConnection : RelationalConnection, IGBaseRelationalConnection
    {
        public GBaseRelationalConnection(RelationalConnectionDependencies dependencies)
            : base(dependencies)
        {
        }

        protected override DbConnection CreateDbConnection()
            => new GbsConnection(GetValidatedConnectionString());

        /// <summary>
        /// Builds a second relational connection over this one's DbConnection. The context options
        /// are replaced by options from UseGBase with that connection, and the record
        /// with-expression copies the other dependencies.
        /// </summary>
        public virtual IGBaseRelationalConnection CreateSourceConnection()
            => new GBaseRelationalConnection(
                Dependencies with { ContextOptions = new DbContextOptionsBuilder().UseGBase(DbConnection).Options });
    }
}
