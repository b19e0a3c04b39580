/*
 * Exposes singleton provider options: the connection settings as a connection string builder, and
 * the schema name translator.
 */
using Microsoft.EntityFrameworkCore.Infrastructure;
using GBS.Data.GBasedbt;

namespace GBase.EntityFrameworkCore.Infrastructure.Internal
{
    public interface IGBaseOptions : ISingletonOptions
    {
        GbsConnectionStringBuilder ConnectionSettings { get; }

        GBaseSchemaNameTranslator SchemaNameTranslator { get; }
    }
}
