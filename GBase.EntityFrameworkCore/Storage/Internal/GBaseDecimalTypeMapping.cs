/*
 * Maps decimal properties to GBase decimal, numeric and money columns. Precision and scale travel
 * in EF Core's mapping parameters, and GbsType.Decimal is handed to the shared GBase base mapping.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// decimal(p, s), numeric and money, sent as GbsType Decimal.
    /// </summary>
    internal class GBaseDecimalTypeMapping : GBaseTypeMapping
    {
        public GBaseDecimalTypeMapping(
            [NotNull] string storeType,
            DbType? dbType = null,
            int? precision = null,
            int? scale = null,
            StoreTypePostfix storeTypePostfix = StoreTypePostfix.None)
            : this(new RelationalTypeMappingParameters(
                new CoreTypeMappingParameters(typeof(decimal)), storeType, storeTypePostfix, dbType, precision: precision, scale: scale))
        {
        }

        protected GBaseDecimalTypeMapping(RelationalTypeMappingParameters parameters)
            : base(parameters, GbsType.Decimal)
        {
        }

        /// <summary>
        /// A clone with a new precision or scale still passes GbsType.Decimal.
        /// </summary>
        protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
            => new GBaseDecimalTypeMapping(parameters);
    }
}
