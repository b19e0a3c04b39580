/*
 * Builds the SQL that SaveChanges sends to GBase. It reuses EF Core's insert, update and delete
 * writers and supplies only the GBase pieces: the WHERE conditions that find the inserted row or
 * check the affected-row count, and the select of that count. AppendBulkInsertOperation decides
 * whether a batch of inserts goes out as one multi-row INSERT or as separate statements.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.EntityFrameworkCore.Update;

namespace GBase.EntityFrameworkCore.Update
{
    /// <summary>
    /// Writes GBase DML: each write is followed by a select that reads back store-generated values
    /// (DBINFO('sqlca.sqlerrd1') is the serial just inserted) or the rows affected
    /// (DBINFO('sqlca.sqlerrd2')); same-shaped inserts are combined into one statement.
    /// </summary>
    internal class GBaseUpdateSqlGenerator : UpdateAndSelectSqlGenerator, IGBaseUpdateSqlGenerator
    {
        public GBaseUpdateSqlGenerator(UpdateSqlGeneratorDependencies dependencies)
            : base(dependencies)
        {
        }

        public virtual ResultSetMapping AppendBulkInsertOperation(
            StringBuilder commandStringBuilder,
            IReadOnlyList<IReadOnlyModificationCommand> modificationCommands,
            int commandPosition,
            out bool requiresTransaction)
        {
            var firstCommand = modificationCommands[0];
            var writeOperations = firstCommand.ColumnModifications.Where(o => o.IsWrite).ToList();
            // Falls back to one INSERT per command when there is only one command, when the first
            // command writes no columns, or when it reads any value back, such as a serial key.
            // Only the first command is examined, so the combined path takes the rest to write the
            // same columns in the same order.
            if (modificationCommands.Count == 1
                || writeOperations.Count == 0
                || firstCommand.ColumnModifications.Any(o => o.IsRead))
            {
                var resultSetMapping = ResultSetMapping.NoResults;
                // Separate inserts need a transaction to succeed or fail together. The per-command
                // flags are discarded, and the mapping of the last insert is returned.
                requiresTransaction = modificationCommands.Count > 1;
                for (var i = 0; i < modificationCommands.Count; i++)
                {
                    resultSetMapping = AppendInsertOperation(commandStringBuilder, modificationCommands[i], commandPosition + i, out _);
                }
                return resultSetMapping;
            }

            // Three commands writing (name, joined) give INSERT INTO t (name, joined) VALUES
            // (...), then ",\n(...)" for each further command, each row's values coming from its
            // own command.
            AppendInsertCommandHeader(commandStringBuilder, firstCommand.TableName, firstCommand.Schema, writeOperations);
            AppendValuesHeader(commandStringBuilder, writeOperations);
            AppendValues(commandStringBuilder, firstCommand.TableName, firstCommand.Schema, writeOperations);
            foreach (var command in modificationCommands.Skip(1))
            {
                commandStringBuilder.AppendLine(",");
                AppendValues(commandStringBuilder, command.TableName, command.Schema, command.ColumnModifications.Where(o => o.IsWrite).ToList());
            }
            commandStringBuilder.AppendLine(SqlGenerationHelper.StatementTerminator);
            // The single statement needs no transaction and returns no result set.
            requiresTransaction = false;
            return ResultSetMapping.NoResults;
        }

        protected override void AppendIdentityWhereCondition(StringBuilder commandStringBuilder, IColumnModification columnModification)
        {
            // Used in the read-back select after an insert, where it gives, for example, "id" =
            // DBINFO('sqlca.sqlerrd1').
            SqlGenerationHelper.DelimitIdentifier(commandStringBuilder, columnModification.ColumnName);
            commandStringBuilder.Append(" = DBINFO('sqlca.sqlerrd1')");
        }

        /// <summary>
        /// An update expected to touch one row gets DBINFO('sqlca.sqlerrd2') = 1, so the read-back
        /// select returns nothing when the count differs.
        /// </summary>
        protected override void AppendRowsAffectedWhereCondition(StringBuilder commandStringBuilder, int expectedRowsAffected)
            => commandStringBuilder.Append("DBINFO('sqlca.sqlerrd2') = ").Append(expectedRowsAffected);

        protected override ResultSetMapping AppendSelectAffectedCountCommand(
            StringBuilder commandStringBuilder,
            string name,
            string schema,
            int commandPosition)
        {
            // The count is selected FROM systables filtered to a single tabid, so exactly one row
            // carries it.
            commandStringBuilder
                .Append("SELECT DBINFO('sqlca.sqlerrd2') FROM systables WHERE tabid = 1")
                .AppendLine(SqlGenerationHelper.StatementTerminator);
            // Tells EF Core that this result set is the command's last and holds only the
            // rows-affected value.
            return ResultSetMapping.LastInResultSet | ResultSetMapping.ResultSetWithRowsAffectedOnly;
        }
    }
}
