/*
 * Maps float properties to GBase single-precision columns with GbsType.SmallFloat. Unlike the
 * decimal and date mappings, it takes no precision, scale or store type postfix.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// Single-precision float (smallfloat, real), sent as GbsType SmallFloat.
    /// </summary>
    internal class GBaseFloatTypeMapping : GBaseTypeMapping
    {
        public GBaseFloatTypeMapping([NotNull] string storeType, DbType? dbType = null)
            : this(new RelationalTypeMappingParameters(new CoreTypeMappingParameters(typeof(float)), storeType, StoreTypePostfix.None, dbType))
        {
        }

        protected GBaseFloatTypeMapping(RelationalTypeMappingParameters parameters)
            : base(parameters, GbsType.SmallFloat)
        {
        }

        /// <summary>
        /// Clone goes through the protected constructor, so every copy keeps SmallFloat.
        /// </summary>
        protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
            => new GBaseFloatTypeMapping(parameters);
    }
}
