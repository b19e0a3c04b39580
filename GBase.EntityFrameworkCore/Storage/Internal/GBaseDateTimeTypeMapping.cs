/*
 * Maps DateTime properties to GBase date and datetime columns. The DbType decides which GbsType is
 * handed to the shared GBase base mapping, and DateTime constants are written as GBase DATETIME
 * literals.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// date and datetime year to ..., sent as GbsType Date or DateTime after the DbType.
    /// </summary>
    internal class GBaseDateTimeTypeMapping : GBaseTypeMapping
    {
        public GBaseDateTimeTypeMapping(
            [NotNull] string storeType,
            int? precision = null,
            DbType? dbType = null,
            StoreTypePostfix storeTypePostfix = StoreTypePostfix.None)
            : this(new RelationalTypeMappingParameters(
                new CoreTypeMappingParameters(typeof(DateTime)), storeType, storeTypePostfix, dbType, precision: precision))
        {
        }

        /// <summary>
        /// Only DbType.Date selects GbsType.Date; any other DbType, or none, selects
        /// GbsType.DateTime.
        /// </summary>
        protected GBaseDateTimeTypeMapping(RelationalTypeMappingParameters parameters)
            : base(parameters, parameters.DbType == System.Data.DbType.Date ? GbsType.Date : GbsType.DateTime)
        {
        }

        /// <summary>
        /// Clone goes back through the protected constructor, so the GbsType is chosen again from
        /// the new parameters' DbType.
        /// </summary>
        protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
            => new GBaseDateTimeTypeMapping(parameters);

        /// <summary>
        /// A GBase DATETIME literal, e.g. DATETIME(2024-01-31 10:20:30.00000) YEAR TO FRACTION(5).
        /// </summary>
        protected override string GenerateNonNullSqlLiteral(object value)
            => $"DATETIME({(DateTime)value:yyyy-MM-dd HH:mm:ss.fffff}) YEAR TO FRACTION(5)";
    }
}
