/*
 * Maps byte[] properties to GBase binary columns. When EF Core fills in a command parameter, it
 * also sets the driver's binary type on that parameter. Clone lets EF Core rebuild the mapping
 * with changed facets such as size.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// byte and blob; size int.MaxValue marks a blob. Parameters carry GbsType Byte or Blob.
    /// </summary>
    internal class GBaseByteArrayTypeMapping : ByteArrayTypeMapping
    {
        public GBaseByteArrayTypeMapping([NotNull] string storeType, DbType? dbType = null, int? size = null)
            : this(new RelationalTypeMappingParameters(
                new CoreTypeMappingParameters(typeof(byte[])), storeType, StoreTypePostfix.None, dbType, size: size))
        {
        }

        protected GBaseByteArrayTypeMapping(RelationalTypeMappingParameters parameters)
            : base(parameters)
        {
        }

        protected override RelationalTypeMapping Clone(RelationalTypeMappingParameters parameters)
            => new GBaseByteArrayTypeMapping(parameters);

        protected override void ConfigureParameter(DbParameter parameter)
        {
            base.ConfigureParameter(parameter);
            // A parameter from any other driver keeps only what the base mapping set.
            if (parameter is GbsParameter gbaseParameter)
            {
                // Size alone decides: a mapping built with size int.MaxValue sends Blob, and any
                // other size, or none, sends Byte.
                gbaseParameter.GbsType = Size == int.MaxValue ? GbsType.Blob : GbsType.Byte;
            }
        }
    }
}
