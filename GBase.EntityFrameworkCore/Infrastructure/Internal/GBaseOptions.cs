/*
 * Holds GBase options that live as long as the service provider. Initialize builds the connection
 * settings from the GBase extension on the context options: it takes the extension's connection
 * string, else the string of its DbConnection, else an empty string. Without a GBase extension,
 * the settings are parsed from the empty string.
 */
using System.Linq;
using GBase.EntityFrameworkCore.Infrastructure;
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Microsoft.EntityFrameworkCore.GBase.Infrastructure.Internal
{
    /// <summary>
    /// The provider's singleton options, read from the context options' GBase extension.
    /// </summary>
    public class GBaseOptions : IGBaseOptions
    {
        public virtual GbsConnectionStringBuilder ConnectionSettings { get; private set; } = new GbsConnectionStringBuilder();

        public virtual GBaseSchemaNameTranslator SchemaNameTranslator { get; private set; }

        public virtual void Initialize(IDbContextOptions options)
        {
            var extension = options.Extensions.OfType<GBaseOptionsExtension>().FirstOrDefault();
            ConnectionSettings = new GbsConnectionStringBuilder(
                extension?.ConnectionString ?? extension?.Connection?.ConnectionString ?? string.Empty);
        }

        public virtual void Validate(IDbContextOptions options)
        {
        }
    }
}
