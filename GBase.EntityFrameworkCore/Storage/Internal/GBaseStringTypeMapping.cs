/*
 * Maps CLR strings to GBase character columns. The public constructor derives the DbType and the
 * Char or VarChar provider type from the unicode and fixed-length flags, and Clone keeps that
 * provider type when the mapping is copied. When a parameter is configured, a mapping sized
 * int.MaxValue or int.MaxValue - 1 switches it to Clob or Text and sizes it to the value's length;
 * literals are quoted with single quotes doubled.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    internal class GBaseStringTypeMapping : GBaseTypeMapping
    {
        /// <summary>
        /// Fixed-length mappings get GbsType.Char and all others VarChar; a missing postfix becomes
        /// StoreTypePostfix.None.
        /// </summary>
        public GBaseStringTypeMapping(
            [NotNull] string storeType,
            bool unicode = true,
            int? size = null,
            bool fixedLength = false,
            StoreTypePostfix? storeTypePostfix = null)
            : this(
                new RelationalTypeMappingParameters(
                    new CoreTypeMappingParameters(typeof(string)),
                    storeType,
                    storeTypePostfix ?? StoreTypePostfix.None,
                    GetDbType(unicode, fixedLength),
                    unicode,
                    size,
                    fixedLength),
                fixedLength ? GbsType.Char : GbsType.VarChar)
        {
        }

        /// <summary>
        /// Example: unicode true with fixedLength false gives DbType.String, while unicode false
        /// with fixedLength true gives AnsiStringFixedLength.
        /// </summary>
        private static DbType? GetDbType(bool unicode, bool fixedLength)
            => unicode
                ? fixedLength
                    ? System.Data.DbType.StringFixedLength
                    : System.Data.DbType.String
                : fixedLength
                    ? System.Data.DbType.AnsiStringFixedLength
                    : System.Data.DbType.AnsiString;

        protected GBaseStringTypeMapping(
            RelationalTypeMappingParameters parameters,
            GbsType gbaseDbType)
            : base(parameters, gbaseDbType)
        {
        }

        protected override RelationalTypeMapping Clone(
            RelationalTypeMappingParameters parameters)
            => new GBaseStringTypeMapping(parameters, GBaseDbType);

        /// <summary>
        /// This override does not call the base ConfigureParameter, so the base type check and
        /// GbsType assignment do not run for strings.
        /// </summary>
        protected override void ConfigureParameter(System.Data.Common.DbParameter parameter)
        {
            if (parameter is GbsParameter gbaseParameter)
            {
                // Two sentinel sizes select the large-object types; any other size keeps the
                // parameter's current GbsType.
                gbaseParameter.GbsType = Size == int.MaxValue
                    ? GbsType.Clob
                    : Size == int.MaxValue - 1
                        ? GbsType.Text
                        : gbaseParameter.GbsType;
            }

            var value = parameter.Value;
            // Counts string characters or byte array length; any other value type, or null, leaves
            // length null.
            int? length = (value as string)?.Length ?? (value as byte[])?.Length;
            parameter.Size = 0;

            if (((GbsParameter)parameter).GbsType == GbsType.Clob || ((GbsParameter)parameter).GbsType == GbsType.Text)
            {
                // Example: a Clob parameter holding "abc" gets Size 3, while null or DBNull gets
                // 0; non-large-object parameters keep Size 0.
                parameter.Size = (value == null || value == DBNull.Value || length == null)
                    ? 0 
                    : length.Value;
            }
        }

        /// <summary>
        /// Example: O'Neil becomes 'O''Neil'.
        /// </summary>
        protected override string GenerateNonNullSqlLiteral(object value)
            => "'" + EscapeSqlLiteral((string)value) + "'";

        protected string EscapeSqlLiteral(string literal)
            => literal.Replace("'", "''");
    }
}
