/*
 * Defines schema-name handling choices, plus a delegate that combines a schema name and an object
 * name into one string.
 */
namespace GBase.EntityFrameworkCore.Infrastructure
{
    using GBase.EntityFrameworkCore.Infrastructure.Internal;
    public enum GBaseSchemaBehavior
    {
        Throw,
        Ignore,
        Translate
    }

    public delegate string GBaseSchemaNameTranslator(
        string schemaName,
        string objectName
    );
}
