/*
 * Translates between CLR types and GBase store type names for Entity Framework Core. The
 * constructor builds one mapping object per store type, and two lookup tables sharing those
 * objects are filled on the first lookup. FindMapping asks FindRawMapping first, clones any hit
 * with the request's facets, and falls back to the base relational source when the raw lookup
 * yields null. FindRawMapping tries the full store name, then the base store name, then the CLR
 * type, and for string and byte[] builds a sized mapping on the fly. ParseStoreTypeName adjusts
 * the names that the lookups later receive as the store name and its base.
 */
using System.Collections.Immutable;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// Several dictionary keys share one mapping object: _bigint is registered under bigint, int8,
    /// bigserial and serial8, so a change to one field affects every alias.
    /// </summary>
    internal class GBaseTypeMappingSource : RelationalTypeMappingSource
    {
        private readonly GBaseBoolTypeMapping _boolean;
        private readonly IntTypeMapping _int;
        private readonly IntTypeMapping _integer;
        private readonly LongTypeMapping _bigint;
        private readonly ShortTypeMapping _smallint;

        private readonly GBaseFloatTypeMapping _real;
        private readonly GBaseFloatTypeMapping _smallfloat;
        private readonly DoubleTypeMapping _float;
        private readonly GBaseDecimalTypeMapping _decimal;

        private readonly GBaseStringTypeMapping _char;
        private readonly GBaseStringTypeMapping _varchar;
        private readonly GBaseStringTypeMapping _nchar;
        private readonly GBaseStringTypeMapping _nvarchar;

        private readonly GBaseStringTypeMapping _lvarchar255;
        private readonly GBaseStringTypeMapping _varchar100;

        /// <summary>
        /// There is one mapping per datetime qualifier because each qualifier is a distinct store
        /// name and is looked up whole, e.g. "datetime year to fraction(3)".
        /// </summary>
        private readonly GBaseDateTimeTypeMapping _date;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_year;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_month;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_day;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_hour;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_minute;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_second;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_fraction1;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_fraction2;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_fraction3;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_fraction4;
        private readonly GBaseDateTimeTypeMapping _datetime_year_to_fraction5;

        private readonly ByteArrayTypeMapping _byte;
        private readonly ByteArrayTypeMapping _blob;

        private readonly GBaseStringTypeMapping _text;
        private readonly GBaseStringTypeMapping _clob;

        private readonly GuidTypeMapping _guid;

        /// <summary>
        /// These defaults are returned for string and byte[] properties whose size is still null
        /// after the key default and the cap are applied.
        /// </summary>
        private readonly GBaseStringTypeMapping _variableLengthMaxUnicodeString;
        private readonly GBaseStringTypeMapping _variableLengthMaxAnsiString;
        private readonly GBaseByteArrayTypeMapping _variableLengthMaxBinary;

        /// <summary>
        /// Both tables stay null until Initialize runs from the first FindRawMapping call. Each
        /// array here holds one mapping, so mappings[0] and the CLR-type search look at the same
        /// object.
        /// </summary>
        private Dictionary<string, RelationalTypeMapping[]> _storeTypeMappings;
        private Dictionary<Type, RelationalTypeMapping> _clrTypeMappings;

        private readonly IGBaseOptions _options;
        /// <summary>
        /// Set only after Initialize has filled both tables.
        /// </summary>
        private bool _initialized;

        public GBaseTypeMappingSource(
            TypeMappingSourceDependencies dependencies,
            RelationalTypeMappingSourceDependencies relationalDependencies,
            IGBaseOptions options)
            : base(dependencies, relationalDependencies)
        {
            _boolean = new GBaseBoolTypeMapping("boolean");
            _int = new IntTypeMapping("int", System.Data.DbType.Int32);
            _integer = new IntTypeMapping("integer", System.Data.DbType.Int32);
            _bigint = new LongTypeMapping("bigint", System.Data.DbType.Int64);
            _smallint = new ShortTypeMapping("smallint", System.Data.DbType.Int16);
            _real = new GBaseFloatTypeMapping("real", System.Data.DbType.Single);
            _smallfloat = new GBaseFloatTypeMapping("smallfloat", System.Data.DbType.Single);
            _float = new DoubleTypeMapping("float", System.Data.DbType.Double);
            // The PrecisionAndScale postfix lets a request's precision and scale replace the (18,
            // 2) part when facets are applied. For example, precision 10 and scale 4 gives
            // decimal(10,4).
            _decimal = new GBaseDecimalTypeMapping("decimal(18, 2)", System.Data.DbType.Decimal, storeTypePostfix:StoreTypePostfix.PrecisionAndScale);

            _char = new GBaseStringTypeMapping("char", true);
            _varchar = new GBaseStringTypeMapping("varchar", true);
            _nchar = new GBaseStringTypeMapping("nchar", true);
            _nvarchar = new GBaseStringTypeMapping("nvarchar", true);
            _lvarchar255 = new GBaseStringTypeMapping("lvarchar(255)", true);
            _varchar100 = new GBaseStringTypeMapping("varchar(100)", unicode: false, size: 255);

            // The date type and "datetime year to day" use DbType.Date. The other datetime
            // qualifiers use DbType.DateTime.
            _date = new GBaseDateTimeTypeMapping("date", null, System.Data.DbType.Date, StoreTypePostfix.Precision);
            _datetime_year_to_year = new GBaseDateTimeTypeMapping("datetime year to year", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_month = new GBaseDateTimeTypeMapping("datetime year to month", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_day = new GBaseDateTimeTypeMapping("datetime year to day", null, System.Data.DbType.Date, StoreTypePostfix.Precision);
            _datetime_year_to_hour = new GBaseDateTimeTypeMapping("datetime year to hour", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_minute = new GBaseDateTimeTypeMapping("datetime year to minute", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_second = new GBaseDateTimeTypeMapping("datetime year to second", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_fraction1 = new GBaseDateTimeTypeMapping("datetime year to fraction(1)", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_fraction2 = new GBaseDateTimeTypeMapping("datetime year to fraction(2)", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_fraction3 = new GBaseDateTimeTypeMapping("datetime year to fraction(3)", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_fraction4 = new GBaseDateTimeTypeMapping("datetime year to fraction(4)", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);
            _datetime_year_to_fraction5 = new GBaseDateTimeTypeMapping("datetime year to fraction(5)", null, System.Data.DbType.DateTime, StoreTypePostfix.Precision);

            // The byte and blob sizes, like the text and clob sizes below, differ only by one,
            // ending at int.MaxValue.
            _byte = new GBaseByteArrayTypeMapping("byte", System.Data.DbType.Binary, int.MaxValue - 1);
            _blob = new GBaseByteArrayTypeMapping("blob", System.Data.DbType.Binary, int.MaxValue);
            _text = new GBaseStringTypeMapping("text", unicode: true, size: int.MaxValue - 1);
            _clob = new GBaseStringTypeMapping("clob", unicode: true, size: int.MaxValue);

            _guid = new(storeType: "guid", dbType: System.Data.DbType.Guid);

            // Both default string mappings use the store name varchar(255) and differ only in the
            // unicode flag. FindRawMapping picks between them from IsUnicode.
            _variableLengthMaxUnicodeString = new GBaseStringTypeMapping("varchar(255)", unicode: true);
            _variableLengthMaxAnsiString = new GBaseStringTypeMapping("varchar(255)", unicode: false);
            _variableLengthMaxBinary = new GBaseByteArrayTypeMapping("byte", System.Data.DbType.Binary);

            _options = options;
        }

        protected void Initialize()
        {
            // The keys are compared with OrdinalIgnoreCase, so "BIGINT" and "bigint" find the same
            // mapping. Aliases point at shared objects: serial goes to _integer, dec, numeric and
            // money go to _decimal, character goes to _char, and lvarchar goes to _varchar.
            _storeTypeMappings =
                new Dictionary<string, RelationalTypeMapping[]>(StringComparer.OrdinalIgnoreCase)
                {
                    { "boolean", [_boolean] },
                    { "smallint", [_smallint] },
                    { "int", [_int] },
                    { "integer", [_integer] },
                    { "bigint", [_bigint] },
                    { "int8", [_bigint] },
                    { "serial", [_integer] },
                    { "bigserial", [_bigint] },
                    { "serial8", [_bigint] },
                    { "smallfloat", [_smallfloat] },
                    { "real", [_real] },
                    { "float", [_float] },
                    { "dec", [_decimal] },
                    { "decimal", [_decimal] },
                    { "numeric", [_decimal] },
                    { "money", [_decimal] },
                    { "char", [_char] },
                    { "character", [_char] },
                    { "varchar", [_varchar] },
                    { "lvarchar", [_varchar] },
                    { "nchar", [_nchar] },
                    { "nvarchar", [_nvarchar] },
                    { "date", [_date] },
                    { "datetime year to day", [_datetime_year_to_day] },
                    { "datetime year to year", [_datetime_year_to_year] },
                    { "datetime year to month", [_datetime_year_to_month] },
                    { "datetime year to hour", [_datetime_year_to_hour] },
                    { "datetime year to minute", [_datetime_year_to_minute] },
                    { "datetime year to second", [_datetime_year_to_second] },
                    { "datetime year to fraction(1)", [_datetime_year_to_fraction1] },
                    { "datetime year to fraction(2)", [_datetime_year_to_fraction2] },
                    { "datetime year to fraction(3)", [_datetime_year_to_fraction3] },
                    { "datetime year to fraction(4)", [_datetime_year_to_fraction4] },
                    { "datetime year to fraction(5)", [_datetime_year_to_fraction5] },
                    { "byte", [_byte] },
                    { "text", [_text] },
                    { "blob", [_blob] },
                    { "clob", [_clob] },
                    { "guid", [_guid] },
                };

            // This table is used when no store name matches. int maps to _int and not _integer,
            // and DateTime defaults to "datetime year to second". string and byte[] are absent
            // because FindRawMapping builds them from the requested size.
            _clrTypeMappings
                = new Dictionary<Type, RelationalTypeMapping>
                {
                    { typeof(bool), _boolean },
                    { typeof(short), _smallint },
                    { typeof(int), _int },
                    { typeof(long), _bigint },
                    { typeof(float), _real },
                    { typeof(double), _float },
                    { typeof(decimal), _decimal },
                    { typeof(Guid), _guid },
                    { typeof(DateTime), _datetime_year_to_second },
                };
        }

        /// <summary>
        /// Raw hits are cloned with the request so that its facets apply to the mapping. A null raw
        /// result, including a store-name hit with no entry for the requested CLR type, falls
        /// through to the base source.
        /// </summary>
        protected override RelationalTypeMapping? FindMapping(in RelationalTypeMappingInfo mappingInfo)
            => FindRawMapping(mappingInfo)?.Clone(mappingInfo)
               ?? base.FindMapping(mappingInfo);

        private RelationalTypeMapping? FindRawMapping(RelationalTypeMappingInfo mappingInfo)
        {
            // The lookup tables are built lazily here, so every lookup path below can assume they
            // are non-null.
            if (!_initialized)
            {
                Initialize();
                _initialized = true;
            }

            var clrType = mappingInfo.ClrType;
            var storeTypeName = mappingInfo.StoreTypeName;
            var storeTypeNameBase = mappingInfo.StoreTypeNameBase;

            // Store-name matching runs only when a name was given. If neither name is in the
            // table, control falls to the CLR-type branch below.
            if (storeTypeName != null)
            {
                // The float data type is special alias, which realises differently based on size
                // If it's 24 bit then it is real and if not it is double precision
                if (clrType == typeof(float) && mappingInfo.Size != null && mappingInfo.Size <= 24
                    && (storeTypeNameBase.Equals("float", StringComparison.OrdinalIgnoreCase)
                        || storeTypeNameBase.Equals("double precision", StringComparison.OrdinalIgnoreCase)))
                {
                    // For example, a float property with store type float and size 24 lands here.
                    // _real is returned without facets, and FindMapping then clones it with the
                    // request.
                    return _real;
                }

                if (_storeTypeMappings.TryGetValue(storeTypeName, out var mappings))
                {
                    // A full-name hit with a CLR type returns the mapping whose ClrType matches,
                    // or null. For example, "int" requested for a long property returns null, and
                    // the CLR-type branch is not tried.
                    return clrType == null
                        ? mappings[0]
                        : mappings.FirstOrDefault(m => m.ClrType == clrType);
                }

                if (_storeTypeMappings.TryGetValue(storeTypeNameBase, out mappings))
                {
                    // The base name catches parameterised names: "decimal(10,2)" has base
                    // "decimal" and resolves to _decimal with the request's facets applied here,
                    // before FindMapping clones it again.
                    return clrType == null
                        ? mappings[0].WithTypeMappingInfo(mappingInfo)
                        : mappings.FirstOrDefault(m => m.ClrType == clrType)?.WithTypeMappingInfo(mappingInfo);
                }
            }

            // Reached only without a store name, or when neither the full name nor the base name
            // was found.
            if (clrType != null)
            {
                if (_clrTypeMappings.TryGetValue(clrType, out var mapping))
                {
                    // Ensure precision never set explicitly when mapping from CLR type.
                    // Individual mapping can still define initial precision. For example DateTimeOffset offset.
                    if (mappingInfo.Precision is not null
                        && (clrType == typeof(DateTime) || clrType == typeof(DateTimeOffset) || clrType == typeof(TimeSpan)))
                    {
                        // Among these three types, only DateTime has an entry in _clrTypeMappings,
                        // so this branch applies to DateTime alone. A precision of 3 yields the
                        // second-level mapping with precision 3 and no scale.
                        return mapping.WithPrecisionAndScale(precision: (int)mappingInfo.Precision, scale: null);
                    }

                    return mapping;
                }

                if (clrType == typeof(string))
                {
                    // Only an explicit IsUnicode of false counts as ANSI. A null value is treated
                    // as Unicode, which caps the size at 4000.
                    var isAnsi = mappingInfo.IsUnicode == false;
                    var isFixedLength = mappingInfo.IsFixedLength == true;
                    var maxSize = isAnsi ? 8000 : 4000;
                    // An explicit size wins. Otherwise keys and indexes get 900 for ANSI or 450
                    // for Unicode, and other properties get null.
                    var size = mappingInfo.Size
                        ?? (mappingInfo.IsKeyOrIndex
                            ? isAnsi ? 900 : 450
                            : (int?)null);

                    // An oversized column keeps the cap only when it is fixed-length. For example,
                    // Unicode size 5000 becomes 4000 if fixed and null otherwise, and null leads
                    // to the varchar(255) default below.
                    if (size > maxSize)
                    {
                        size = isFixedLength ? maxSize : (int?)null;
                    }

                    // For example, a Unicode key with no size gets 450 and becomes lvarchar(450).
                    // IsFixedLength does not change the chosen store name.
                    if (size != null)
                    {
                        // A size up to 255 gives a varchar of that size, a longer one an lvarchar.
                        return new GBaseStringTypeMapping(
                            size <= 255 ? $"varchar({size})" : $"lvarchar({size})",
                            unicode: !isAnsi,
                            size: size);
                    }

                    if(!isAnsi)
                    {
                        // No size was requested or left after the cap, so the shared Unicode
                        // default is returned and FindMapping clones it.
                        return _variableLengthMaxUnicodeString;
                    }

                    return _variableLengthMaxAnsiString;
                }

                // Binary sizing follows the string rules, with a single cap of 8000 and a key or
                // index default of 900.
                if (clrType == typeof(byte[]))
                {
                    var isFixedLength = mappingInfo.IsFixedLength == true;
                    var size = mappingInfo.Size
                        ?? (mappingInfo.IsKeyOrIndex
                            ? 900
                            : (int?)null);

                    if (size > 8000)
                    {
                        size = isFixedLength ? 8000 : (int?)null;
                    }

                    if (size != null)
                    {
                        // The store name stays "byte" whatever the size. Only the mapping's size
                        // facet carries the value.
                        return new GBaseByteArrayTypeMapping("byte", System.Data.DbType.Binary, size);
                    }

                    return _variableLengthMaxBinary;
                }
            }

            // Null makes FindMapping fall back to the base relational source.
            return null;
        }
        
        /// <summary>
        /// This keeps the base class parsing of size, precision and scale. It also appends "
        /// unsigned" when the original name contains that word in any case and the parsed name
        /// lost it, so "int(10) unsigned" parses to "int unsigned" and not "int".
        /// </summary>
        protected override string ParseStoreTypeName(
            string? storeTypeName,
            ref bool? unicode,
            ref int? size,
            ref int? precision,
            ref int? scale)
        {
            // The base parse fills size, precision, scale and unicode through the ref arguments
            // and returns the name without those parts.
            var name = base.ParseStoreTypeName(
                storeTypeName, ref unicode, ref size, ref precision, ref scale);

            // A null storeTypeName gives -1 here, so the base result is returned unchanged. A name
            // that already keeps the word, such as "INT UNSIGNED", is also returned unchanged.
            return (storeTypeName?.IndexOf("unsigned", StringComparison.OrdinalIgnoreCase) ?? -1) >= 0
                   && name!.IndexOf("unsigned", StringComparison.OrdinalIgnoreCase) < 0
                ? name + " unsigned"
                : name;
        }
    }
}
