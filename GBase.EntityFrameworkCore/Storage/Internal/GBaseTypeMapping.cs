/*
 * Base for GBase type mappings that carries a provider-specific GbsType alongside the relational
 * mapping data. Both constructors store that GbsType only when one is supplied. ConfigureParameter
 * rejects non-GBase parameters, applies the base configuration, then stamps the stored GbsType
 * onto the parameter.
 */
using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    internal abstract class GBaseTypeMapping : RelationalTypeMapping
    {
        /// <summary>
        /// Stays at the enum's default value when no gbaseDbType is passed to a constructor.
        /// </summary>
        public virtual GbsType GBaseDbType { get; }

        public GBaseTypeMapping(
            [NotNull] string storeType,
            [NotNull] Type clrType,
            DbType? dbType = null,
            GbsType? gbaseDbType = null,
            bool unicode = false,
            int? size = null)
            : base(
                new RelationalTypeMappingParameters(
                    new CoreTypeMappingParameters(clrType),
                    storeType,
                    StoreTypePostfix.None,
                    dbType,
                    unicode: unicode,
                    size: size))
        {
            if (gbaseDbType.HasValue)
            {
                GBaseDbType = gbaseDbType.Value;
            }
        }

        /// <summary>
        /// Derived mappings that already hold complete parameters use this constructor, as
        /// GBaseStringTypeMapping does for Clone.
        /// </summary>
        protected GBaseTypeMapping(
            RelationalTypeMappingParameters parameters,
            GbsType? gbaseDbType = null)
            : base(parameters)
        {
            if (gbaseDbType.HasValue)
            {
                GBaseDbType = gbaseDbType.Value;
            }
        }

        protected override void ConfigureParameter(System.Data.Common.DbParameter parameter)
        {
            if (!(parameter is GbsParameter gbaseParameter))
            {
                // Fails with an ArgumentException naming both the mapping type and the parameter
                // type.
                throw new ArgumentException(
                    $"GBase-specific type mapping {GetType()} being used with non-GBase parameter type {parameter.GetType().Name}");
            }

            // The base runs first, so the GbsType assigned next is the last provider type set on
            // the parameter.
            base.ConfigureParameter(parameter);
            gbaseParameter.GbsType = GBaseDbType;
        }
    }
}
