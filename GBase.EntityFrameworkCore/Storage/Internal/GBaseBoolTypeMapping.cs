/*
 * Maps .NET bool values to a store boolean type and writes bool literals as casts of 't' or 'f' to
 * BOOLEAN.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal;

internal class GBaseBoolTypeMapping : BoolTypeMapping
{
    /// <summary>
    /// Supplying a size switches the postfix to Size, so the size is appended to the store type
    /// name; without one the name stays bare.
    /// </summary>
    public GBaseBoolTypeMapping([NotNull] string storeType, DbType? dbType = null, int? size = null)
        : this(
            new RelationalTypeMappingParameters(
                new CoreTypeMappingParameters(typeof(bool)), storeType, size.HasValue ? StoreTypePostfix.Size : StoreTypePostfix.None, dbType, false, size))
    {
    }

    protected GBaseBoolTypeMapping(RelationalTypeMappingParameters parameters)
        : base(parameters)
    {
    }

    /// <summary>
    /// Returning this subclass keeps the custom literal format when EF Core copies the mapping with
    /// changed parameters.
    /// </summary>
    protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
        => new GBaseBoolTypeMapping(parameters);

    /// <summary>
    /// True yields CAST('t' AS BOOLEAN), false yields CAST('f' AS BOOLEAN).
    /// </summary>
    protected override string GenerateNonNullSqlLiteral(object value)
        => (bool)value
            ? "CAST('t' AS BOOLEAN)"
            : "CAST('f' AS BOOLEAN)";
}
