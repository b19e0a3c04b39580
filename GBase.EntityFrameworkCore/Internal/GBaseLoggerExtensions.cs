/*
 * Each method fills one message template and writes it straight to the ILogger behind the
 * diagnostics logger, so the named placeholders reach structured logging sinks as properties. The
 * methods keep no state and can be called in any order while the catalog is read.
 */
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Logging;

namespace Microsoft.EntityFrameworkCore.GBase.Internal
{
    /// <summary>
    /// What the scaffolder finds while it reads the GBase catalog, logged on the scaffolding
    /// category: findings at debug level, what it has to skip as warnings.
    /// </summary>
    internal static class GBaseLoggerExtensions
    {
        public static void DefaultSchemaFound(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string schemaName)
            => diagnostics.Logger.LogDebug("Found default schema {defaultSchema}.", schemaName);

        public static void TableFound(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string tableName)
            => diagnostics.Logger.LogDebug("Found table with name: {name}.", tableName);

        /// <summary>
        /// Takes both the catalog's default text and a parsed default value. The text is logged
        /// when present, otherwise the object, so a column with no default text still shows its
        /// parsed default. Precision, scale and maximum length are logged as given, with no check
        /// of which of them apply to the data type.
        /// </summary>
        public static void ColumnFound(
            this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics,
            string tableName, string columnName, int ordinal, string dataTypeName, int maxLength, int precision, int scale,
            bool nullable, bool identity, string defaultValue, string computedValue, object @default)
            => diagnostics.Logger.LogDebug(
                "Found column with table: {tableName}, column name: {columnName}, ordinal: {ordinal}, data type: {dataType}, maximum length: {maxLength}, precision: {precision}, scale: {scale}, nullable: {isNullable}, identity: {isIdentity}, default value: {defaultValue}, computed value: {computedValue}.",
                tableName, columnName, ordinal, dataTypeName, maxLength, precision, scale, nullable, identity, defaultValue ?? @default, computedValue);

        public static void PrimaryKeyFound(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string primaryKeyName, string tableName)
            => diagnostics.Logger.LogDebug("Found primary key with name: {primaryKeyName}, table: {tableName}.", primaryKeyName, tableName);

        public static void UniqueConstraintFound(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string uniqueConstraintName, string tableName)
            => diagnostics.Logger.LogDebug("Found unique constraint with name: {uniqueConstraintName}, table: {tableName}.", uniqueConstraintName, tableName);

        public static void IndexFound(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string indexName, string tableName, bool unique)
            => diagnostics.Logger.LogDebug("Found index with name: {indexName}, table: {tableName}, is unique: {isUnique}.", indexName, tableName, unique);

        /// <summary>
        /// The delete action arrives as text and is logged unchanged.
        /// </summary>
        public static void ForeignKeyFound(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string foreignKeyName, string tableName, string principalTableName, string onDeleteAction)
            => diagnostics.Logger.LogDebug(
                "Found foreign key on table: {tableName}, name: {foreignKeyName}, principal table: {principalTableName}, delete action: {deleteAction}.",
                tableName, foreignKeyName, principalTableName, onDeleteAction);

        /// <summary>
        /// Warns that a foreign key is left out because its principal table is not part of the
        /// scaffolded model. The foreign key's name, its own table and the missing principal table
        /// are all logged, so the skipped relation can be found.
        /// </summary>
        public static void ForeignKeyReferencesMissingPrincipalTableWarning(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string foreignKeyName, string tableName, string principalTableName)
            => diagnostics.Logger.LogWarning(
                "The foreign key {foreignKeyName} on table {tableName} references table {principalTableName}, which was not included in the model, so it is skipped.",
                foreignKeyName, tableName, principalTableName);

        /// <summary>
        /// Warns that a foreign key is left out because a column it references is missing from the
        /// principal table. The column and table names are logged side by side so the gap can be
        /// traced in the catalog.
        /// </summary>
        public static void ForeignKeyPrincipalColumnMissingWarning(this IDiagnosticsLogger<DbLoggerCategory.Scaffolding> diagnostics, string foreignKeyName, string tableName, string principalColumnName, string principalTableName)
            => diagnostics.Logger.LogWarning(
                "The foreign key {foreignKeyName} on table {tableName} references column {principalColumnName} of table {principalTableName}, which could not be found, so it is skipped.",
                foreignKeyName, tableName, principalColumnName, principalTableName);
    }
}
