using GBase.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    ///     Represents a relational database connection that knows about EF concepts like transactions.
    /// </summary>
    internal interface IGBaseRelationalConnection : IRelationalConnection, IRelationalTransactionManager
    {
        /// <summary>
        ///     Creates a new connection that shares this connection's underlying database connection.
        /// </summary>
        /// <returns>A new connection that shares the underlying database connection.</returns>
        IGBaseRelationalConnection CreateSourceConnection();
    }
}
