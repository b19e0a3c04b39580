/*
 * Builds an Entity Framework Core scaffolding DatabaseModel by querying the GBase system catalogs
 * systables, syscolumns, sysconstraints, sysindexes, sysreferences, sysdefaults and sysxtdtypes
 * over an ADO.NET connection. Create first parses the requested table names and finds a default
 * schema. It turns the schema and table selection into a SQL predicate builder. GetTables uses
 * that predicate to list the user tables, then hands the same WHERE text to the column, key and
 * unique-constraint, index and foreign-key queries. Those later steps need the table list and its
 * columns filled in first, because they find each owning table with Single and match columns by
 * name, so their call order must be kept. Catalog type data becomes store type strings through
 * GetStoreType and ConvertToDateTimeType, and GetAndSetupDefaultValue rewrites default
 * expressions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using GBase.EntityFrameworkCore.Internal;
using GBase.EntityFrameworkCore.Metadata.Internal;
using GBase.EntityFrameworkCore.Utils;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.GBase.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.GBase.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.EntityFrameworkCore.Utilities;

namespace GBase.EntityFrameworkCore.Scaffolding.Internal;

internal class GBaseDatabaseModelFactory : DatabaseModelFactory
{
    /// <summary>
    /// Store types whose qualifier comes from the catalog's datetime_precision value. Only
    /// "datetime" is listed, so a "date" column reaches GetStoreType's fallback and stays plain
    /// "date".
    /// </summary>
    private static readonly ISet<string> _dateTimePrecisionTypes = new HashSet<string>
    {
        "datetime",
    };

    /// <summary>
    /// Character types that GetStoreType writes with a length. For example, varchar with max_length
    /// 40 becomes "varchar(40)", and a max_length of -1 becomes "(500)".
    /// </summary>
    private static readonly ISet<string> _maxLengthRequiredTypes = new HashSet<string>
    {
        "char",
        "varchar",
        "nchar",
        "nvarchar",
        "lvarchar",
    };

    /// <summary>
    /// Matches one or two dot-separated name parts, each bracketed or plain, anchored at both ends.
    /// The format calls fill NamePartRegex's {0} with 1 and 2, which names the groups part1 and
    /// part2. A match that runs longer than one second throws RegexMatchTimeoutException.
    /// </summary>
    private static readonly Regex _partExtractor = new(
        $"^{string.Format(CultureInfo.InvariantCulture, NamePartRegex, 1)}(?:\\.{string.Format(CultureInfo.InvariantCulture, NamePartRegex, 2)})?$",
        RegexOptions.Compiled,
        TimeSpan.FromMilliseconds(1000.0));

    private readonly IDiagnosticsLogger<DbLoggerCategory.Scaffolding> _logger;
    /// <summary>
    /// Shared options object. SetupGBaseOptions may initialise it from the scaffolding connection,
    /// so later calls on this factory see the initialised settings.
    /// </summary>
    private readonly IGBaseOptions _options;

    /// <summary>
    /// A bracketed part may hold any character except a lone closing bracket, with "]]" standing
    /// for one "]". A plain part may not contain dots or brackets. Because this is a const, it is
    /// already available when the static _partExtractor above is initialised.
    /// </summary>
    private const string NamePartRegex
        = @"(?:(?:\[(?<part{0}>(?:(?:\]\])|[^\]])+)\])|(?<part{0}>[^\.\[\]]+))";

    public GBaseDatabaseModelFactory([NotNull] IDiagnosticsLogger<DbLoggerCategory.Scaffolding> logger, IGBaseOptions options)
    {
        Check.NotNull(logger, nameof(logger));

        _logger = logger;
        _options = options;
    }

    /// <summary>
    /// Opens its own GbsConnection from the string and disposes it once the model is built. All the
    /// work is done by the DbConnection overload.
    /// </summary>
    public override DatabaseModel Create(string connectionString, DatabaseModelFactoryOptions options)
    {
        Check.NotEmpty(connectionString, nameof(connectionString));
        Check.NotNull(options, nameof(options));

        using (var connection = new GbsConnection(connectionString))
        {
            return Create(connection, options);
        }
    }

    /// <summary>
    /// Builds the model on an existing connection. It opens the connection only if it was closed
    /// and closes it again in the finally block, so a caller's open connection is left open, even
    /// when an exception escapes.
    /// </summary>
    public override DatabaseModel Create(DbConnection connection, DatabaseModelFactoryOptions options)
    {
        Check.NotNull(connection, nameof(connection));
        Check.NotNull(options, nameof(options));

        // Table names are parsed first, so a malformed name throws InvalidOperationException
        // before options are set up or the connection is opened.
        var tables = options.Tables.ToList().Select(Parse).ToList();

        // Runs before the connection is opened; it only hands the connection to the options
        // builder.
        SetupGBaseOptions(connection);

        var wasOpen = connection.State == ConnectionState.Open;
        if (!wasOpen)
        {
            connection.Open();
        }

        try
        {
            // DatabaseName is taken from the connection after it has been opened.
            var databaseModel = new DatabaseModel { DatabaseName = connection.Database };

            // Null when the database has no user table, and then no default-schema narrowing
            // happens.
            databaseModel.DefaultSchema = GetDefaultSchema(connection);

            // An explicit schema list overrides the default schema, which narrows the scan only when
            // neither tables nor schemas are named; with no filter at all every schema is scanned.
            var schemaFilter = GenerateSchemaFilter(options.Schemas.ToList(), tables.Count > 0 ? null : databaseModel.DefaultSchema);
            // The result is null only when there is neither a schema filter nor a table list;
            // GetTables then lists every user table.
            var tableFilter = GenerateTableFilter(tables, schemaFilter);

            // Each table is linked back to the model as it is added.
            foreach (var table in GetTables(connection, tableFilter))
            {
                table.Database = databaseModel;
                databaseModel.Tables.Add(table);
            }

            return databaseModel;
        }
        finally
        {
            if (!wasOpen)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Initialises the shared options from this connection only while their connection settings
    /// still equal those of a freshly built GBaseOptions. Settings that differ are left as they are
    /// and the method returns at once.
    /// </summary>
    private void SetupGBaseOptions(DbConnection connection)
    {
        if (!_options.ConnectionSettings.Equals(new GBaseOptions().ConnectionSettings))
        {
            return;
        }

        _options.Initialize(
            new DbContextOptionsBuilder()
                .UseGBase(connection).Options);
    }

    /// <summary>
    /// Takes the trimmed owner of one user table (tabid 101 or above) as the default schema. The
    /// query has no ORDER BY, so which owner comes back when there are several is up to the server.
    /// </summary>
    private string? GetDefaultSchema(DbConnection connection)
    {
        using (var command = connection.CreateCommand())
        {
            // 查找第一个非系统表的 owner（schema）
            command.CommandText = @"SELECT FIRST 1 TRIM(owner) AS schema FROM systables WHERE tabtype = 'T' AND tabid >= 101";

            // ExecuteScalar gives null when there are no rows, and the "as string" cast also turns
            // a DBNull into null.
            var result = command.ExecuteScalar() as string;

            if (result != null)
            {
                _logger.DefaultSchemaFound(result);
                return result;
            }
            return null;
        }
    }


    /// <summary>
    /// Splits a requested table into schema and name after trimming outer whitespace. "dbo.Blogs"
    /// gives ("dbo", "Blogs"), "Blogs" gives (null, "Blogs"), and "[a.b].[x]]y]" gives ("a.b",
    /// "x]y"). Three parts or stray brackets fail the match and throw.
    /// </summary>
    private static (string? Schema, string Table) Parse(string table)
    {
        var match = _partExtractor.Match(table.Trim());
        if (!match.Success)
        {
            throw new InvalidOperationException(GBaseStrings.InvalidTableToIncludeInScaffolding(table));
        }


        // Doubled closing brackets inside a bracketed part are collapsed to one bracket.
        var firstPart = match.Groups["part1"].Value.Replace("]]", "]");
        var secondPart = match.Groups["part2"].Value.Replace("]]", "]");
        // With no second part, the single part is the table name and the schema stays null.
        if (!string.IsNullOrEmpty(secondPart))
        {
            return (firstPart, secondPart);
        }

        return (null, firstPart);
    }

    /// <summary>
    /// Returns a builder that takes the SQL expression for the owner column and yields an IN
    /// predicate over escaped names. With schemas ["s1", "s2"] and the expression "TRIM(t.owner)"
    /// it gives "TRIM(t.owner) IN ('s1', 's2')". With no schemas it uses the default schema alone,
    /// and with neither it returns null so no schema predicate is added.
    /// </summary>
    private static Func<string, string>? GenerateSchemaFilter(IReadOnlyList<string> schemas, string? defaultSchema)
    {
        if (schemas.Count <= 0 && defaultSchema == null)
        {
            return null;
        }

        return s =>
        {
            var schemaFilterBuilder = new StringBuilder();
            schemaFilterBuilder.Append(s);
            schemaFilterBuilder.Append(" IN (");

            // The explicit list wins. The default schema is used only when the list is empty, and
            // the earlier check guarantees it is non-null at that point.
            if (schemas.Count > 0)
            {
                schemaFilterBuilder.Append(string.Join(", ", schemas.Select(EscapeLiteral)));
            }
            else
            {
                schemaFilterBuilder.Append(EscapeLiteral(defaultSchema!));
            }

            schemaFilterBuilder.Append(')');
            return schemaFilterBuilder.ToString();
        };
    }

    /// <summary>
    /// Returns a builder that takes the owner and table-name SQL expressions and produces one
    /// parenthesised predicate: the schema filter OR-ed with the requested tables. Unqualified
    /// names match by table name in any schema. Qualified names must match both the bare name and
    /// the "owner.name" concatenation.
    /// </summary>
    private static Func<string, string, string>? GenerateTableFilter(IReadOnlyList<(string? Schema, string Table)> tables, Func<string, string>? schemaFilter)
    {
        if (schemaFilter == null
            && tables.Count <= 0)
        {
            return null;
        }

        return (s, t) =>
        {
            var tableFilterBuilder = new StringBuilder();
            // append records that an opening parenthesis has been written, so exactly one closing
            // parenthesis is added at the end.
            var append = false;

            if (schemaFilter != null)
            {
                tableFilterBuilder.Append('(')
                    .Append(schemaFilter(s));
                append = true;
            }

            if (tables.Count > 0)
            {
                if (append)
                {
                    // OR widens the selection, so a requested table is included even when its
                    // owner lies outside the filtered schemas.
                    tableFilterBuilder.AppendLine()
                        .Append("OR ");
                }
                else
                {
                    tableFilterBuilder.Append('(');
                    append = true;
                }

                // Example: tables [("s", "a"), (null, "b")] with no schema filter give "(t IN
                // ('b') OR t IN ('a') AND (s || '.' || t) IN ('s.a'))", where s and t are replaced
                // by the passed expressions.
                var namesOnly = tables.Where(e => string.IsNullOrEmpty(e.Schema)).ToList();
                if (namesOnly.Count > 0)
                {
                    tableFilterBuilder.Append(t);
                    tableFilterBuilder.Append(" IN (");
                    tableFilterBuilder
                        .AppendJoin(", ", namesOnly.Select(e => EscapeLiteral(e.Table)));
                    tableFilterBuilder.Append(')');
                }

                // The IN test on the bare name would also accept a same-named table under another
                // owner; the concatenated owner-and-name test pins the schema.
                var schemaQualified = tables.Where(e => !string.IsNullOrEmpty(e.Schema)).ToList();
                if (schemaQualified.Count > 0)
                {
                    if (namesOnly.Count > 0)
                    {
                        tableFilterBuilder.Append(" OR ");
                    }

                    tableFilterBuilder.Append(t);
                    tableFilterBuilder.Append(" IN (");
                    tableFilterBuilder
                        .AppendJoin(", ", schemaQualified.Select(e => EscapeLiteral(e.Table)));
                    tableFilterBuilder.Append(") AND (");
                    tableFilterBuilder.Append(s);
                    tableFilterBuilder.Append(" || '.' || ");
                    tableFilterBuilder.Append(t);
                    tableFilterBuilder.Append(") IN (");
                    tableFilterBuilder
                        .AppendJoin(", ", schemaQualified.Select(e => EscapeLiteral(e.Schema + "." + e.Table)));
                    tableFilterBuilder.Append(')');
                }
            }

            if (append)
            {
                tableFilterBuilder.Append(')');
            }

            return tableFilterBuilder.ToString();
        };
    }

    /// <summary>
    /// Only cascade (GBase's delete rule 'C') is mapped; every other delete rule gives null and
    /// leaves the default referential action.
    /// </summary>
    private static ReferentialAction? ConvertToReferentialAction(string onDeleteAction)
    {
        switch (onDeleteAction)
        {
            case "C":
                return ReferentialAction.Cascade;

            default:
                return null;
        }
    }

    /// <summary>
    /// Yields "schema.name", or just the name when the schema is null or empty; it is used for log
    /// messages.
    /// </summary>
    private static string DisplayName(string schema, string name)
        => (!string.IsNullOrEmpty(schema) ? schema + "." : "") + name;

    /// <summary>
    /// Lists the selected user tables, then fills in their columns, keys, indexes and foreign keys.
    /// The finished WHERE text refers to systables through the alias t, and it is pasted into each
    /// later query, so every one of those queries must alias systables as t.
    /// </summary>
    private IEnumerable<DatabaseTable> GetTables(DbConnection connection, Func<string, string, string>? tableFilter)
    {
        using (var command = connection.CreateCommand())
        {
            var cmdText = @"SELECT TRIM(owner) AS schema, tabname AS name FROM systables t ";
            // Keeps ordinary tables of type 'T' with tabid 101 or above and drops the migrations
            // history table. Its default name is lower-cased before the comparison.
            var cmdWhere = $@"t.tabtype ='T' AND t.tabid >= 101 AND t.tabname <> '{HistoryRepository.DefaultTableName.ToLower()}'";
            if (tableFilter != null)
            {
                // The filter builders receive SQL expressions for the trimmed owner and the table
                // name, so the predicate compares catalog columns, not values known in C#.
                cmdWhere += " AND " + tableFilter("TRIM(t.owner)", "t.tabname");
            }

            command.CommandText = cmdText + "WHERE " + cmdWhere;
            var tables = new List<DatabaseTable>();
            // The reader is disposed before the later queries run on the same connection.
            using (var reader = command.ExecuteReader())
            {
                while (reader.Read())
                {
                    // Schema and name read here become the keys that every later query's rows are
                    // matched against.
                    var schemaName = reader.GetValueOrDefault<string>("schema");
                    var tableName = reader.GetValueOrDefault<string>("name");

                    _logger.TableFound(DisplayName(schemaName, tableName));

                    var table = new DatabaseTable
                    {
                        Schema = schemaName,
                        Name = tableName,
                    };

                    tables.Add(table);
                }
            }

            // Columns are loaded first because keys, indexes and foreign keys look up their
            // columns by name in table.Columns. Foreign keys also need the principal table's
            // columns, so they come last.
            GetColumns(connection, tables, cmdWhere);
            GetPrimaryKeysAndUniqueConstraints(connection, tables, cmdWhere);
            GetIndexes(connection, tables, cmdWhere);
            GetForeignKeys(connection, tables, cmdWhere);

            return tables;
        }
    }

    /// <summary>
    /// Reads every column of the selected tables in one query ordered by schema, table and column
    /// number. Each row becomes a DatabaseColumn appended to its table, so column order follows
    /// colno.
    /// </summary>
    private void GetColumns(DbConnection connection, IReadOnlyList<DatabaseTable> tables, string? tableFilter)
    {
        using (var command = connection.CreateCommand())
        {
            // type_name turns serial into integer and bigserial or serial8 into bigint, and flags
            // those columns in is_serial. A column matched to the extended type in sysxtdtypes
            // takes that type's name. For varchar and nvarchar, max_length keeps collength modulo
            // 256: 300 gives 44, and -100 is first shifted by 65536 to 65436, which gives 156.
            // datetime_precision is also collength modulo 256, written as
            // 16*floor(x/16)+mod(x,16). Scales above 32 are reported as 0.
            var cmdText = @$"SELECT
TRIM(t.owner) AS table_schema,
t.tabname AS table_name,
c.colname AS column_name,
c.colno AS ordinal,
CASE
    WHEN x.extended_id IS NOT NULL THEN x.name
    WHEN LOWER(TRIM(SCHEMA_COLTYPENAME(c.coltype, c.extended_id))) = 'serial' THEN 'integer'
    WHEN LOWER(TRIM(SCHEMA_COLTYPENAME(c.coltype, c.extended_id))) IN ( 'bigserial', 'serial8') THEN 'bigint'
    ELSE LOWER(TRIM(SCHEMA_COLTYPENAME(c.coltype, c.extended_id)))
END AS type_name,
CASE
    WHEN LOWER(TRIM(SCHEMA_COLTYPENAME(c.coltype, c.extended_id))) IN ('varchar', 'nvarchar') THEN
    CASE
        WHEN c.collength > 255 THEN c.collength - (FLOOR(c.collength / 256) * 256)
        WHEN 0 > c.collength THEN (c.collength + 65536) - (FLOOR((c.collength + 65536) / 256) * 256)
        ELSE c.collength
    END
    WHEN LOWER(TRIM(SCHEMA_COLTYPENAME(c.coltype, c.extended_id))) IN ('char', 'nchar', 'lvarchar', 'guid') THEN
        c.collength
    ELSE c.colmax
END::INTEGER AS max_length,
SCHEMA_PRECISION(c.coltype, c.extended_id, c.collength) AS precision,
CASE
    WHEN LOWER(TRIM(SCHEMA_COLTYPENAME(c.coltype, c.extended_id))) IN ('datetime', 'date') THEN 
        16 * floor(mod(c.collength, 256) / 16) + mod(mod(c.collength, 256), 16)
    ELSE NULL
END::INTEGER AS datetime_precision,
CASE
    WHEN SCHEMA_NUMSCALE(c.coltype, c.collength) > 32 THEN 0
    ELSE SCHEMA_NUMSCALE(c.coltype, c.collength)
END  AS scale,
CASE
    WHEN x.extended_id IS NOT NULL THEN 
        CASE WHEN BITAND(c.coltype, 256) = 256 THEN 'f' ELSE 't' END
    ELSE
        CASE WHEN SCHEMA_ISNULLABLE(c.coltype) = 1 THEN 't' ELSE 'f' END
END::boolean AS is_nullable,
CASE
    WHEN LOWER(TRIM(SCHEMA_COLTYPENAME(c.coltype, c.extended_id))) IN ( 'bigserial', 'serial8', 'serial' ) THEN 't'
    ELSE 'f'
END::boolean AS is_serial,
GET_DEFAULT_VALUE(c.coltype, c.extended_id, c.collength, d.default::LVARCHAR(256)) AS default_sql,
d.type AS default_value_type
FROM syscolumns c
INNER JOIN  systables t ON c.tabid = t.tabid AND t.tabtype = 'T'
LEFT JOIN sysdefaults d ON d.tabid = t.tabid AND d.colno = c.colno AND d.class = 'T'
LEFT JOIN sysxtdtypes x ON c.extended_id = x.extended_id AND BITAND(c.coltype, 2048) = 2048
    AND x.mode = 'D' AND x.name = 'guid' AND x.type = 2048
    AND x.source = 0 AND x.length = 36
WHERE t.tabid >= 100 AND {tableFilter} ORDER BY table_schema, table_name, ordinal";
            command.CommandText = cmdText;

            using (var reader = command.ExecuteReader())
            {
                // GroupBy reads all rows before grouping. Single throws InvalidOperationException
                // unless exactly one listed table has that schema and name; the rows pass through
                // the same WHERE text that built the table list.
                foreach (var tableColumns in reader.Cast<DbDataRecord>()
                        .GroupBy(ddr => (TableSchema: ddr.GetValueOrDefault<string>("table_schema"), TableName: ddr.GetValueOrDefault<string>("table_name"))))
                {
                    var tableSchema = tableColumns.Key.TableSchema;
                    var tableName = tableColumns.Key.TableName;
                    var table = tables.Single(
                        t => t.Schema == tableSchema && t.Name == tableName);

                    foreach (var dataRecord in tableColumns)
                    {
                        var columnName = dataRecord.GetValueOrDefault<string>("column_name")!;
                        // colno is read as a short and is only passed to the logger.
                        var ordinal = dataRecord.GetValueOrDefault<short>("ordinal");
                        var typeName = dataRecord.GetValueOrDefault<string>("type_name")!;
                        var maxLength = dataRecord.GetValueOrDefault<int>("max_length");
                        var precision = dataRecord.GetValueOrDefault<int>("precision");
                        var scale = dataRecord.GetValueOrDefault<int>("scale");
                        var nullable = dataRecord.GetValueOrDefault<bool>("is_nullable");
                        var isSerial = dataRecord.GetValueOrDefault<bool>("is_serial");
                        var dateTimePrecision = dataRecord.GetValueOrDefault<int>("datetime_precision");
                        var defaultValueType = dataRecord.GetValueOrDefault<string>("default_value_type");
                        var defaultValue = dataRecord.GetValueOrDefault<string>("default_sql")!;
                        // computedValue stays empty and is only passed to the logger.
                        var computedValue = string.Empty;

                        // The store type is computed before the default because
                        // GetAndSetupDefaultValue chooses its rewrite from the store type.
                        var storeType = GetStoreType(typeName, maxLength, precision, scale, dateTimePrecision);

                        defaultValue = GetAndSetupDefaultValue(defaultValueType, defaultValue, storeType);

                        _logger.ColumnFound(
                            DisplayName(tableSchema, tableName),
                            columnName,
                            ordinal,
                            DisplayName(string.Empty, typeName),
                            maxLength,
                            precision,
                            scale,
                            nullable,
                            isSerial,
                            defaultValue,
                            computedValue,
                            @default: null);

                        var column = new DatabaseColumn
                        {
                            Table = table,
                            Name = columnName,
                            StoreType = storeType,
                            IsNullable = nullable,
                            DefaultValueSql = defaultValue,
                        };

                        // Serial columns are marked as generated on add; all other columns leave
                        // ValueGenerated null.
                        column.ValueGenerated = isSerial ? ValueGenerated.OnAdd : null;
                        table.Columns.Add(column);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads primary-key and unique constraints (types 'P' and 'U') with their columns, one row per
    /// column. The rows are ordered so that each constraint's columns arrive in key order.
    /// </summary>
    private void GetPrimaryKeysAndUniqueConstraints(DbConnection connection, IReadOnlyList<DatabaseTable> tables, string? tableFilter)
    {
        using (var command = connection.CreateCommand())
        {
            // key_ordinal is the column's position among the backing index's part1 to part16
            // values, and ABS ignores the sign of a part value. The join accepts all sixteen
            // parts, while the CASE names fifteen and gives every other column 16.
            command.CommandText = $@"SELECT
TRIM(t.owner) AS table_schema,
t.tabname AS table_name,
con.constrname AS index_name,
idx.clustered AS type_desc,
CASE con.constrtype
    WHEN 'P' THEN 't'
	ELSE 'f'
END::boolean AS is_primary_key,
CASE con.constrtype
    WHEN 'U' THEN 't'
	ELSE 'f'
END::boolean AS is_unique_constraint,
col.colname AS column_name,
CASE
	WHEN col.colno = ABS(idx.part1) THEN 1
	WHEN col.colno = ABS(idx.part2) THEN 2
	WHEN col.colno = ABS(idx.part3) THEN 3
	WHEN col.colno = ABS(idx.part4) THEN 4
	WHEN col.colno = ABS(idx.part5) THEN 5
	WHEN col.colno = ABS(idx.part6) THEN 6
	WHEN col.colno = ABS(idx.part7) THEN 7
	WHEN col.colno = ABS(idx.part8) THEN 8
	WHEN col.colno = ABS(idx.part9) THEN 9
	WHEN col.colno = ABS(idx.part10) THEN 10
	WHEN col.colno = ABS(idx.part11) THEN 11
	WHEN col.colno = ABS(idx.part12) THEN 12
	WHEN col.colno = ABS(idx.part13) THEN 13
	WHEN col.colno = ABS(idx.part14) THEN 14
	WHEN col.colno = ABS(idx.part15) THEN 15
	ELSE 16
END AS key_ordinal
FROM
sysconstraints con
INNER JOIN systables t
ON con.tabid = t.tabid
INNER JOIN sysindexes idx
ON con.idxname = idx.idxname
AND con.tabid = idx.tabid
INNER JOIN syscolumns col
ON col.tabid = idx.tabid
AND (col.colno = ABS(idx.part1)
OR col.colno = ABS(idx.part2)
OR col.colno = ABS(idx.part3)
OR col.colno = ABS(idx.part4)
OR col.colno = ABS(idx.part5)
OR col.colno = ABS(idx.part6)
OR col.colno = ABS(idx.part7)
OR col.colno = ABS(idx.part8)
OR col.colno = ABS(idx.part9)
OR col.colno = ABS(idx.part10)
OR col.colno = ABS(idx.part11)
OR col.colno = ABS(idx.part12)
OR col.colno = ABS(idx.part13)
OR col.colno = ABS(idx.part14)
OR col.colno = ABS(idx.part15)
OR col.colno = ABS(idx.part16)
)
WHERE {tableFilter}
AND t.tabid >= 100 AND con.constrtype in ('P', 'U')
ORDER BY table_schema, table_name, index_name, key_ordinal";

            using (var reader = command.ExecuteReader())
            {
                foreach (var tableIndexes in reader.Cast<DbDataRecord>()
                             .GroupBy(
                                 ddr => (TableSchema: ddr.GetValueOrDefault<string>("table_schema"),
                                     TableName: ddr.GetValueOrDefault<string>("table_name"))))
                {
                    var tableSchema = tableIndexes.Key.TableSchema;
                    var tableName = tableIndexes.Key.TableName;
                    var table = tables.Single(
                        t => t.Schema == tableSchema && t.Name == tableName);

                    // Rows are grouped by constraint name and the index's clustered value. A
                    // primary key is set only when exactly one such group exists, so zero groups
                    // or several leave table.PrimaryKey unset.
                    var primaryKeys = tableIndexes
                        .Where(ddr => ddr.GetValueOrDefault<bool>("is_primary_key")!)
                        .GroupBy(
                            ddr => (IndexName: ddr.GetValueOrDefault<string>("index_name"),
                                TypeDesc: ddr.GetValueOrDefault<string>("type_desc")))
                        .ToArray();
                    if (primaryKeys.Length == 1)
                    {
                        var primaryKeyGroup = primaryKeys[0];
                        _logger.PrimaryKeyFound(
                            primaryKeyGroup.Key.IndexName, DisplayName(tableSchema, tableName));
                        var primaryKey = new DatabasePrimaryKey
                        {
                            Table = table,
                            Name = primaryKeyGroup.Key.IndexName
                        };
                        // A clustered value of 'C' on the backing index marks the key as clustered
                        // through a GBase annotation.
                        if (primaryKeyGroup.Key.TypeDesc == "C")
                        {
                            primaryKey[GBaseAnnotationNames.Clustered] = true;
                        }

                        foreach (var dataRecord in primaryKeyGroup)
                        {
                            var columnName = dataRecord.GetValueOrDefault<string>("column_name")!;
                            // An exact name match is tried first, then a case-insensitive match as
                            // a fallback.
                            var column = table.Columns.FirstOrDefault(c => c.Name == columnName)
                                         ?? table.Columns.FirstOrDefault(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                            primaryKey.Columns.Add(column!);
                        }

                        table.PrimaryKey = primaryKey;
                    }

                    // Each unique-constraint group becomes one DatabaseUniqueConstraint, built the
                    // same way as the primary key.
                    foreach (var uniqueConstraintsGroup in tableIndexes
                                 .Where(ddr => ddr.GetValueOrDefault<bool>("is_unique_constraint")!)
                                 .GroupBy(
                                     ddr => (IndexName: ddr.GetValueOrDefault<string>("index_name"),
                                         TypeDesc: ddr.GetValueOrDefault<string>("type_desc")))
                                 .ToArray())
                    {
                        _logger.UniqueConstraintFound(uniqueConstraintsGroup.Key.IndexName, DisplayName(tableSchema, tableName));
                        var uniqueConstraint = new DatabaseUniqueConstraint()
                        {
                            Table = table,
                            Name = uniqueConstraintsGroup.Key.IndexName
                        };

                        if (uniqueConstraintsGroup.Key.TypeDesc == "C")
                        {
                            uniqueConstraint[GBaseAnnotationNames.Clustered] = true;
                        }

                        foreach (var dataRecord in uniqueConstraintsGroup)
                        {
                            var columnName = dataRecord.GetValueOrDefault<string>("column_name")!;
                            var column = table.Columns.FirstOrDefault(c => c.Name == columnName)
                                         ?? table.Columns.FirstOrDefault(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                            uniqueConstraint.Columns.Add(column!);
                        }

                        table.UniqueConstraints.Add(uniqueConstraint);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reads the foreign keys of the selected dependent tables, one row per column pair. The
    /// principal table must also be in the selected list, otherwise the key is skipped with a
    /// warning.
    /// </summary>
    private void GetForeignKeys(DbConnection connection, IReadOnlyList<DatabaseTable> tables, string? tableFilter)
    {
        using (var command = connection.CreateCommand())
        {
            // Columns are paired by position: for N from 1 to 16, the column at partN of the
            // principal constraint's index is matched with the column at partN of the foreign
            // constraint's index. The WHERE text filters the dependent table t, and the rows are
            // ordered by the principal column number.
            command.CommandText = $@"SELECT
TRIM(t.owner) AS table_schema,
t.tabname AS table_name,
fk.constrname AS name,
TRIM(tp.owner) AS principal_table_schema,
tp.tabname AS principal_table_name,
r.delrule AS delete_referential_action_desc,
fc.colname AS column_name,
pc.colname AS referenced_column_name
FROM sysreferences r
INNER JOIN sysconstraints pk
ON pk.constrid = r.primary
INNER JOIN sysindexes pi
ON pk.tabid = pi.tabid
AND pi.idxname = pk.idxname
INNER JOIN syscolumns pc
ON pk.tabid = pc.tabid
INNER JOIN systables tp
ON pk.tabid = tp.tabid
INNER JOIN sysconstraints fk
ON r.constrid = fk.constrid
INNER JOIN sysindexes fi
ON fk.tabid = fi.tabid
AND fi.idxname = fk.idxname
INNER JOIN syscolumns fc
ON fk.tabid = fc.tabid
INNER JOIN systables t
ON fk.tabid = t.tabid
WHERE {tableFilter}
AND tp.tabid >= 100 AND t.tabid >= 100 AND ((pc.colno = ABS(pi.part1) AND fc.colno = ABS(fi.part1))
OR (pc.colno = ABS(pi.part2) AND fc.colno = ABS(fi.part2))
OR (pc.colno = ABS(pi.part3) AND fc.colno = ABS(fi.part3))
OR (pc.colno = ABS(pi.part4) AND fc.colno = ABS(fi.part4))
OR (pc.colno = ABS(pi.part5) AND fc.colno = ABS(fi.part5))
OR (pc.colno = ABS(pi.part6) AND fc.colno = ABS(fi.part6))
OR (pc.colno = ABS(pi.part7) AND fc.colno = ABS(fi.part7))
OR (pc.colno = ABS(pi.part8) AND fc.colno = ABS(fi.part8))
OR (pc.colno = ABS(pi.part9) AND fc.colno = ABS(fi.part9))
OR (pc.colno = ABS(pi.part10) AND fc.colno = ABS(fi.part10))
OR (pc.colno = ABS(pi.part11) AND fc.colno = ABS(fi.part11))
OR (pc.colno = ABS(pi.part12) AND fc.colno = ABS(fi.part12))
OR (pc.colno = ABS(pi.part13) AND fc.colno = ABS(fi.part13))
OR (pc.colno = ABS(pi.part14) AND fc.colno = ABS(fi.part14))
OR (pc.colno = ABS(pi.part15) AND fc.colno = ABS(fi.part15))
OR (pc.colno = ABS(pi.part16) AND fc.colno = ABS(fi.part16))
)
ORDER BY table_schema, table_name, name, pc.colno";

            using (var reader = command.ExecuteReader())
            {
                foreach (var tableForeignKeys in reader.Cast<DbDataRecord>()
                             .GroupBy(
                                 ddr => (TableSchema: ddr.GetValueOrDefault<string>("table_schema"),
                                     TableName: ddr.GetValueOrDefault<string>("table_name"))))
                {
                    var tableSchema = tableForeignKeys.Key.TableSchema;
                    var tableName = tableForeignKeys.Key.TableName;
                    var table = tables.Single(
                        t => t.Schema == tableSchema && t.Name == tableName);

                    // Rows are grouped by constraint name together with the principal table and
                    // the delete rule, so each group yields one foreign key.
                    foreach (var foreignKeyGroup in tableForeignKeys
                                 .GroupBy(
                                     c => (Name: c.GetValueOrDefault<string>("name"),
                                         PrincipalTableSchema: c.GetValueOrDefault<string>("principal_table_schema"),
                                         PrincipalTableName: c.GetValueOrDefault<string>("principal_table_name"), DeleteAction: c.GetValueOrDefault<string>("delete_referential_action_desc"))))
                    {
                        var name = foreignKeyGroup.Key.Name!;
                        var principalTableSchema = foreignKeyGroup.Key.PrincipalTableSchema;
                        var principalTableName = foreignKeyGroup.Key.PrincipalTableName!;
                        var onDeleteAction = foreignKeyGroup.Key.DeleteAction!;

                        _logger.ForeignKeyFound(
                            name, DisplayName(table.Schema, table.Name), DisplayName(principalTableSchema, principalTableName), onDeleteAction);

                        // The principal table is matched exactly first, then case-insensitively on
                        // both schema and name.
                        var principalTable = tables.FirstOrDefault(
                                                 t => t.Schema == principalTableSchema && t.Name == principalTableName)
                                             ?? tables.FirstOrDefault(
                                                 t =>
                                                     t.Schema.Equals(principalTableSchema, StringComparison.OrdinalIgnoreCase)
                                                     && t.Name.Equals(principalTableName, StringComparison.OrdinalIgnoreCase));
                        // A principal table outside the selected list drops the key with a warning
                        // instead of failing the run.
                        if (principalTable == null)
                        {
                            _logger.ForeignKeyReferencesMissingPrincipalTableWarning(
                                name, DisplayName(table.Schema, table.Name), DisplayName(principalTableSchema, principalTableName));
                            continue;
                        }

                        var foreignKey = new DatabaseForeignKey
                        {
                            Name = name,
                            Table = table,
                            PrincipalTable = principalTable,
                            OnDelete = ConvertToReferentialAction(onDeleteAction)
                        };

                        // If any principal column cannot be found, the loop stops and the whole
                        // key is left out, so a partial key is never added.
                        var missingPrincipalColumn = false;
                        foreach (var row in foreignKeyGroup)
                        {
                            var columnName = row.GetValueOrDefault<string>("column_name")!;
                            var column = table.Columns.FirstOrDefault(c => c.Name == columnName)
                                         ?? table.Columns.FirstOrDefault(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));

                            var principalColumnName = row.GetValueOrDefault<string>("referenced_column_name")!;
                            var principalColumn = foreignKey.PrincipalTable.Columns.FirstOrDefault(c => c.Name == principalColumnName)
                                                  ?? foreignKey.PrincipalTable.Columns.FirstOrDefault(c => c.Name.Equals(principalColumnName, StringComparison.OrdinalIgnoreCase));
                            if (principalColumn == null)
                            {
                                missingPrincipalColumn = true;
                                _logger.ForeignKeyPrincipalColumnMissingWarning(
                                    name, DisplayName(table.Schema, table.Name), principalColumnName,
                                    DisplayName(principalTableSchema, principalTableName));
                                break;
                            }

                            foreignKey.Columns.Add(column);
                            foreignKey.PrincipalColumns.Add(principalColumn);
                        }

                        if (!missingPrincipalColumn)
                        {
                            table.ForeignKeys.Add(foreignKey);
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Rewrites a column default based on its sysdefaults type code and the column's store type.
    /// With an empty type code, the value from GET_DEFAULT_VALUE is returned unchanged. The code is
    /// lower-cased, so upper and lower case behave alike.
    /// </summary>
    private static string GetAndSetupDefaultValue(string defaultValueType, string defaultValue, string storeType)
    {
        Check.NotNull(storeType, nameof(storeType));

        if (!string.IsNullOrEmpty(defaultValueType))
        {
            // Matches every store type containing "datetime", plus an exact "date".
            if (storeType.Contains("datetime") || storeType.Equals("date"))
            {
                switch (defaultValueType.ToLower())
                {
                    // t             The DEFAULT value is the constant CURRENT_Day, a constant value whose value displays the current day.
                    case "t":
                        defaultValue = "today";
                        break;

                    // Type code 'c' becomes sysdate.
                    case "c":
                        defaultValue = "sysdate";
                        break;

                    // L             The DEFAULT value can have more than 256 bytes of character data;
                    //               extended_id contains (number of bytes of character data) + 257.
                    case "l":
                        // Rebuilds the datetime literal with the column's qualifier. For store
                        // type "datetime year to second" and value v it gives "datetime(v)  year
                        // to second", with two spaces because the removed prefix leaves the
                        // qualifier's leading space.
                        var dateType = storeType.Replace("datetime", string.Empty);
                        defaultValue = "datetime(" + defaultValue + ") " + dateType;
                        break;
                }
            }

            // Keeps only digits and punctuation, for any non-empty type code: "$1,234.50" becomes
            // "1,234.50", since '$' is a currency symbol rather than punctuation.
            if (storeType.Contains("money"))
            {
                if (!string.IsNullOrEmpty(defaultValue))
                {
                    defaultValue = string.Concat(defaultValue.Where(o => char.IsDigit(o) || char.IsPunctuation(o)));
                }
            }

            // Contains("char") also matches varchar, nchar, nvarchar and lvarchar.
            if (storeType.Contains("char"))
            {
                switch (defaultValueType.ToLower())
                {
                    // S             The DEFAULT value is SITENAME, the network name of the current site. SITENAME is a character string of up to 18 bytes in length.
                    case "s":
                        defaultValue = "sitename";
                        break;

                    // U             The DEFAULT value is CURRENT_User, the login name of the current user.
                    case "u":
                        defaultValue = "user";
                        break;
                }
            }
        }

        return defaultValue;
    }

    /// <summary>
    /// Builds the store type string. decimal, numeric and money get a precision, plus the scale
    /// when it is not 0: precision 10 with scale 2 gives "decimal(10, 2)", and scale 0 gives
    /// "decimal(10)". datetime goes through ConvertToDateTimeType, character types get their
    /// length, and any other name is returned lower-cased.
    /// </summary>
    private static string GetStoreType(
        string dataTypeName,
        int maxLength,
        int precision,
        int scale, int dateTimePrecision)
        => dataTypeName switch
        {
            "decimal" or "numeric" or "money"
                => scale != 0 ? $"{dataTypeName}({precision}, {scale})" : $"{dataTypeName}({precision})",

            _ when _dateTimePrecisionTypes.Contains(dataTypeName) => ConvertToDateTimeType(dateTimePrecision),
            _ when _maxLengthRequiredTypes.Contains(dataTypeName) => maxLength == -1
                    ? dataTypeName + "(500)"
                    : $"{dataTypeName}({maxLength})",

            _ => dataTypeName.ToLower()
        };

    /// <summary>
    /// Values of the datetime_precision column that ConvertToDateTimeType accepts. Each member's
    /// name gives the qualifier it is written as.
    /// </summary>
    public enum GBaseDateTimeFormat
    {
        YearToYear = 0,

        YearToMonth = 2,

        YearToDay = 4,

        YearToHour = 6,
        YearToMinute = 8,
        YearToSecond = 10,
        YearToFraction1 = 11,
        YearToFraction2 = 12,
        YearToFraction3 = 13,
        YearToFraction4 = 14,
        YearToFraction5 = 15
    }

    /// <summary>
    /// Casts the value to GBaseDateTimeFormat and returns the matching type text; YearToDay becomes
    /// plain "date". Any value not listed, such as 7, reaches the default branch and throws
    /// NotSupportedException, which propagates out of Create.
    /// </summary>
    private static string ConvertToDateTimeType(int precisionDateTime)
    {
        string dateTimeType;

        switch ((GBaseDateTimeFormat)precisionDateTime)
        {
            case GBaseDateTimeFormat.YearToYear                :
                dateTimeType = "datetime year to year";
                break;
            case GBaseDateTimeFormat.YearToMonth               :
                dateTimeType = "datetime year to month";
                break;
            case GBaseDateTimeFormat.YearToDay                 :
                dateTimeType = "date";
                break;
            case GBaseDateTimeFormat.YearToHour                :
                dateTimeType = "datetime year to hour";
                break;
            case GBaseDateTimeFormat.YearToMinute              :
                dateTimeType = "datetime year to minute";
                break;
            case GBaseDateTimeFormat.YearToSecond              :
                dateTimeType = "datetime year to second";
                break;
            case GBaseDateTimeFormat.YearToFraction1           :
                dateTimeType = "datetime year to fraction(1)";
                break;
            case GBaseDateTimeFormat.YearToFraction2           :
                dateTimeType = "datetime year to fraction(2)";
                break;
            case GBaseDateTimeFormat.YearToFraction3           :
                dateTimeType = "datetime year to fraction(3)";
                break;
            case GBaseDateTimeFormat.YearToFraction4           :
                dateTimeType = "datetime year to fraction(4)";
                break;
            case GBaseDateTimeFormat.YearToFraction5           :
                dateTimeType = "datetime year to fraction(5)";
                break;
            default                                       :
                throw new NotSupportedException($"GBaseDatabaseModelFactory ConvertToDateTimeType(), Pricision '{precisionDateTime}' is not supported.");
        }

        return dateTimeType;
    }

    /// <summary>
    /// Reads indexes whose name does not appear in sysconstraints, with their columns in key order,
    /// so indexes that back constraints stay out of the index list. The subquery is not limited to
    /// one table, so a name used by a constraint on any table is excluded.
    /// </summary>
    private void GetIndexes(DbConnection connection, IReadOnlyList<DatabaseTable> tables, string? tableFilter)
    {
        using (var command = connection.CreateCommand())
        {
            // is_unique is true for idxtype 'u' or 'U'. key_ordinal and the sixteen-part join work
            // as in the constraint query.
            command.CommandText = $@"SELECT
TRIM(t.owner) AS table_schema,
t.tabname AS table_name,
idx.idxname AS index_name,
idx.clustered AS type_desc,
CASE 
    WHEN idx.idxtype IN ('u', 'U') THEN 't'
    ELSE 'f'
END::boolean AS is_unique,
col.colname AS column_name,
CASE
	WHEN col.colno = ABS(idx.part1) THEN 1
	WHEN col.colno = ABS(idx.part2) THEN 2
	WHEN col.colno = ABS(idx.part3) THEN 3
	WHEN col.colno = ABS(idx.part4) THEN 4
	WHEN col.colno = ABS(idx.part5) THEN 5
	WHEN col.colno = ABS(idx.part6) THEN 6
	WHEN col.colno = ABS(idx.part7) THEN 7
	WHEN col.colno = ABS(idx.part8) THEN 8
	WHEN col.colno = ABS(idx.part9) THEN 9
	WHEN col.colno = ABS(idx.part10) THEN 10
	WHEN col.colno = ABS(idx.part11) THEN 11
	WHEN col.colno = ABS(idx.part12) THEN 12
	WHEN col.colno = ABS(idx.part13) THEN 13
	WHEN col.colno = ABS(idx.part14) THEN 14
	WHEN col.colno = ABS(idx.part15) THEN 15
	ELSE 16
END AS key_ordinal
FROM sysindexes idx
INNER JOIN systables t
ON idx.tabid = t.tabid
INNER JOIN syscolumns col
ON col.tabid = idx.tabid
AND (col.colno = ABS(idx.part1)
OR col.colno = ABS(idx.part2)
OR col.colno = ABS(idx.part3)
OR col.colno = ABS(idx.part4)
OR col.colno = ABS(idx.part5)
OR col.colno = ABS(idx.part6)
OR col.colno = ABS(idx.part7)
OR col.colno = ABS(idx.part8)
OR col.colno = ABS(idx.part9)
OR col.colno = ABS(idx.part10)
OR col.colno = ABS(idx.part11)
OR col.colno = ABS(idx.part12)
OR col.colno = ABS(idx.part13)
OR col.colno = ABS(idx.part14)
OR col.colno = ABS(idx.part15)
OR col.colno = ABS(idx.part16)
)
WHERE {tableFilter}
AND t.tabid >= 100 AND idx.idxname NOT IN 
(
SELECT idxname FROM sysconstraints WHERE idxname IS NOT NULL
)
ORDER BY table_schema, table_name, index_name, key_ordinal";

            using (var reader = command.ExecuteReader())
            {
                foreach (var tableIndexes in reader.Cast<DbDataRecord>()
                             .GroupBy(
                                 ddr => (TableSchema: ddr.GetValueOrDefault<string>("table_schema"),
                                     TableName: ddr.GetValueOrDefault<string>("table_name"))))
                {
                    var tableSchema = tableIndexes.Key.TableSchema;
                    var tableName = tableIndexes.Key.TableName;
                    var table = tables.Single(
                        t => t.Schema == tableSchema && t.Name == tableName);

                    // The group key includes the clustered value and uniqueness, and Filter is
                    // always null.
                    foreach (var indexGroup in tableIndexes
                                 .GroupBy(
                                     ddr => (IndexName: ddr.GetValueOrDefault<string>("index_name"),
                                         TypeDesc: ddr.GetValueOrDefault<string>("type_desc"),
                                         IsUnique: ddr.GetValueOrDefault<bool>("is_unique")))
                                 .ToArray())
                    {
                        _logger.IndexFound(indexGroup.Key.IndexName, DisplayName(tableSchema, tableName), indexGroup.Key.IsUnique);

                        var index = new DatabaseIndex
                        {
                            Table = table,
                            Name = indexGroup.Key.IndexName,
                            IsUnique = indexGroup.Key.IsUnique,
                            Filter = null,
                        };
                        if (indexGroup.Key.TypeDesc == "C")
                        {
                            index[GBaseAnnotationNames.Clustered] = true;
                        }

                        foreach (var dataRecord in indexGroup)
                        {
                            var columnName = dataRecord.GetValueOrDefault<string>("column_name")!;
                            var column = table.Columns.FirstOrDefault(c => c.Name == columnName)
                                         ?? table.Columns.FirstOrDefault(c => c.Name.Equals(columnName, StringComparison.OrdinalIgnoreCase));
                            // Columns are added in key_ordinal order, because the query sorts on
                            // it.
                            index.Columns.Add(column!);
                        }

                        table.Indexes.Add(index);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Wraps the text in single quotes and doubles any embedded quote, so it's gives 'it''s'. A
    /// null input yields '' because the ?. result concatenates as an empty string.
    /// </summary>
    private static string EscapeLiteral(string s)
        => "'" + s?.Replace("'", "''") + "'";
}
