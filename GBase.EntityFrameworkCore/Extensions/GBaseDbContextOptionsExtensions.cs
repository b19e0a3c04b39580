/*
 * Lets a context be pointed at GBase either by a connection string or by a DbConnection. Both
 * overloads take the GBase extension already on the builder, or a new one, and set the connection
 * on it. They then pass it to Use, which stores it on the builder and then runs the caller's
 * optional callback. Because an existing extension is reused, a second UseGBase call keeps the
 * earlier GBase settings and replaces only the connection.
 */
using System;
using System.Data.Common;
using GBase.EntityFrameworkCore.Infrastructure;
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using GBase.EntityFrameworkCore.Utils;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore
{
    /// <summary>
    /// GBase specific extension methods for DbContextOptionsBuilder.
    /// </summary>
    public static class GBaseDbContextOptionsExtensions
    {
        /// <summary>
        /// Configures the context to connect to a GBase database with the given connection string.
        /// </summary>
        public static DbContextOptionsBuilder UseGBase(
            this DbContextOptionsBuilder optionsBuilder,
            string connectionString,
            Action<GBaseDbContextOptionsBuilder> gbaseOptionsAction = null)
        {
            Check.NotEmpty(connectionString, nameof(connectionString));
            return Use(optionsBuilder, GetOrCreateExtension(optionsBuilder).WithConnectionString(connectionString), gbaseOptionsAction);
        }

        /// <summary>
        /// Configures the context to use an existing GBase connection; the caller keeps ownership of it.
        /// </summary>
        public static DbContextOptionsBuilder UseGBase(
            this DbContextOptionsBuilder optionsBuilder,
            DbConnection connection,
            Action<GBaseDbContextOptionsBuilder> gbaseOptionsAction = null)
        {
            Check.NotNull(connection, nameof(connection));
            return Use(optionsBuilder, GetOrCreateExtension(optionsBuilder).WithConnection(connection), gbaseOptionsAction);
        }

        private static DbContextOptionsBuilder Use(
            DbContextOptionsBuilder optionsBuilder,
            RelationalOptionsExtension extension,
            Action<GBaseDbContextOptionsBuilder> gbaseOptionsAction)
        {
            ((IDbContextOptionsBuilderInfrastructure)Check.NotNull(optionsBuilder, nameof(optionsBuilder))).AddOrUpdateExtension((GBaseOptionsExtension)extension);
            // The extension is stored first, so the callback's GBaseDbContextOptionsBuilder works
            // on options that already carry the connection; a null callback is skipped.
            gbaseOptionsAction?.Invoke(new GBaseDbContextOptionsBuilder(optionsBuilder));
            return optionsBuilder;
        }

        /// <summary>
        /// Returns the GBase extension already on the builder when there is one, so its other
        /// settings survive.
        /// </summary>
        private static GBaseOptionsExtension GetOrCreateExtension(DbContextOptionsBuilder optionsBuilder)
            => optionsBuilder.Options.FindExtension<GBaseOptionsExtension>() ?? new GBaseOptionsExtension();
    }
}
