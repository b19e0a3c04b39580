/*
 * Builds and runs batches of insert, update and delete commands for GBase on top of the
 * affected-count batch from Entity Framework Core. Inserts are held in a buffer while they share
 * table, schema and column lists, and are written as one bulk insert when an incompatible or
 * non-insert command arrives or when Complete is called. Execute then takes one of two paths. With
 * no column read back, it runs the whole batch script once and consumes its results. Otherwise it
 * regenerates each command alone, runs its modification statement and then its selection statement
 * to read values back, and raises failures as DbUpdateException.
 */
using GBase.EntityFrameworkCore.Utils;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.GBase.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text;

namespace GBase.EntityFrameworkCore.Update
{
    /// <summary>
    ///     普通关系数据库的数据工作单元。
    /// 
    /// </summary>
    internal class GBaseModificationCommandBatch : AffectedCountModificationCommandBatch
    {
        /// <summary>
        /// Used only to derive MaxScriptLength below.
        /// </summary>
        private const int DefaultNetworkPacketSizeBytes = 4096;

        /// <summary>
        /// 65536 × 4096 / 2 = 134,217,728; IsValid compares this to the character length of the
        /// batch SQL in SqlBuilder.
        /// </summary>
        private const int MaxScriptLength = 65536 * DefaultNetworkPacketSizeBytes / 2;
        /// <summary>
        /// IsValid keeps ParameterValues.Count + 1 below this, so a valid batch holds at most 2098
        /// parameters.
        /// </summary>
        private const int MaxParameterCount = 2100;

        /// <summary>
        /// Hides the base property and casts it, so the registered update SQL generator must
        /// implement IGBaseUpdateSqlGenerator or every use throws InvalidCastException; the bulk
        /// insert method exists only on that interface.
        /// </summary>
        protected virtual new IGBaseUpdateSqlGenerator UpdateSqlGenerator => (IGBaseUpdateSqlGenerator)base.UpdateSqlGenerator;
        /// <summary>
        /// Insert commands accepted by AddCommand but not yet written into SqlBuilder; every entry
        /// shares table, schema and column lists with the first, as checked by
        /// CanBeInsertedInSameStatement.
        /// </summary>
        private readonly List<IReadOnlyModificationCommand> _pendingBulkInsertCommands = new();

        public GBaseModificationCommandBatch(
            ModificationCommandBatchFactoryDependencies dependencies,
            int maxBatchSize)
            : base(dependencies)
        {
            // The factory has already limited this value to the range 1 to 1000.
            MaxBatchSize = maxBatchSize;
        }

        /// <summary>
        ///     上下文中存在的command总数大于设置的 MaxBatchSize时。将面临切分batch的转换。
        /// 
        /// 
        /// </summary>
        protected override int MaxBatchSize { get; }

        /// <summary>
        ///     无法将command添加到批处理时使用。实际上就是丢弃最后一个command     
        /// </summary>
        protected override void RollbackLastCommand(IReadOnlyModificationCommand modificationCommand)
        {
            // A non-empty buffer means the last command is a buffered insert, so it leaves the buffer
            // too. The base rollback also takes back the SQL of inserts that the command flushed,
            // so those wait in the buffer again.
            if (_pendingBulkInsertCommands.Count > 0)
            {
                _pendingBulkInsertCommands.RemoveAt(_pendingBulkInsertCommands.Count - 1);
            }
            base.RollbackLastCommand(modificationCommand);
            // Skip passes over commands that already have a result set mapping plus those still
            // buffered; e.g. 6 commands, 4 mappings and 1 buffered gives Skip(5), so only the
            // sixth command is added back.
            _pendingBulkInsertCommands.AddRange(ModificationCommands.Skip(ResultSetMappings.Count + _pendingBulkInsertCommands.Count));
        }

        public override void Execute(IRelationalConnection connection)
        {
            Check.NotNull(connection, nameof(connection));

            var hasReadProperty = false;

            // The batch takes the per-command path if any command reads a column back, such as a
            // store-generated value; the loop stops at the first one found.
            foreach (var command in ModificationCommands)
            {
                hasReadProperty = command.ColumnModifications.Where(o => o.IsRead).Count() > 0;
                if (hasReadProperty)
                {
                    break;
                }
            }
            try
            {
                if (hasReadProperty)
                {
                    // Each command runs on its own here; GenerateCommandText rebuilds its SQL at
                    // position i and overwrites its mapping, so ResultSetMappings must already
                    // hold an entry at index i.
                    for (var i = 0; i < ModificationCommands.Count; i++)
                    {
                        var command = ModificationCommands[i];
                        var commandText = GenerateCommandText(command, i);
                        var operatorSql = commandText;
                        // Recomputed per command: a command without read columns runs its whole
                        // text as one non-query.
                        hasReadProperty = command.ColumnModifications.Where(o => o.IsRead).Count() > 0;
                        if (hasReadProperty)
                        {
                            // The terminator is converted to a single char, so it must be one
                            // character long; the text before the first terminator is the
                            // modification statement, and RemoveEmptyEntries drops empty pieces
                            // such as the one after a trailing terminator.
                            operatorSql = commandText.Split(Convert.ToChar(Dependencies.SqlGenerationHelper.StatementTerminator), StringSplitOptions.RemoveEmptyEntries)[0];
                        }
                        GenerateAndRunModificationCommand(command, operatorSql, connection);
                        if (hasReadProperty)
                        {
                            // The second piece is the selection that returns the read-back values,
                            // consumed into the command at position i.
                            operatorSql = commandText.Split(Convert.ToChar(Dependencies.SqlGenerationHelper.StatementTerminator), StringSplitOptions.RemoveEmptyEntries)[1];
                            GenerateAndConsumeSelectionCommand(command, operatorSql, connection, i);
                        }
                    }
                }
                else
                {
                    // StoreCommand holds the SQL from SqlBuilder and the collected ParameterValues
                    // for the whole batch, so all commands go to the server in one call and
                    // Consume matches the results through ResultSetMappings.
                    var storeCommand = StoreCommand;
                    using (var dataReader = storeCommand.RelationalCommand.ExecuteReader(
                               new RelationalCommandParameterObject(
                                   connection,
                                   storeCommand.ParameterValues,
                                   null,
                                   Dependencies.CurrentContext.Context, null)))
                    {
                        Consume(dataReader);
                    }
                }
            }
            catch (DbUpdateException)
            {
                // Rethrown unchanged so an exception already raised as DbUpdateException, such as
                // one from consuming results, is not wrapped twice.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure, including provider errors, is wrapped with the standard
                // update-store message and kept as the inner exception.
                throw new DbUpdateException(
                    RelationalStrings.UpdateStoreException, ex);
            }
        }
        /// <summary>
        ///  进行数据查询
        /// </summary>
        private void GenerateAndConsumeSelectionCommand(IReadOnlyModificationCommand command, string commandText, IRelationalConnection connection, int commandPosition)
        {
            var builder = Dependencies.CommandBuilderFactory.Create().Append(commandText);
            var dict = new Dictionary<string, object>();
            // Binds only key columns that are not read back, the known values the selection
            // filters on. Names are sorted by their number, e.g. p10, p2, p1 becomes p1, p2, p10;
            // Replace and Convert.ToInt32 require each name to be "p" followed by digits.
            foreach (var item in ColumnModificationsByParameterName(command.ColumnModifications).Where(o => o.Value.IsKey && !o.Value.IsRead).OrderBy(o => Convert.ToInt32(o.Key.Replace("p", ""))))
            {
                var o = item.Value;
                if (o.UseCurrentValueParameter)
                {
                    // Placeholders are colon-prefixed named parameters; the same name and value
                    // also go into dict, which is the value set passed to the reader.
                    builder.AddParameter(o.ParameterName, $":{o.ParameterName}", o.TypeMapping, o.IsNullable, ParameterDirection.Input);
                    dict.Add(o.ParameterName, o.Value);
                }

                if (o.UseOriginalValueParameter)
                {
                    builder.AddParameter(o.OriginalParameterName, $":{o.OriginalParameterName}", o.TypeMapping, o.IsNullable, ParameterDirection.Input);
                    dict.Add(o.OriginalParameterName, o.OriginalValue);
                }
            }
            var sqlCommand = new RawSqlCommand(builder.Build(), dict);
            using var dataReader = sqlCommand.RelationalCommand.ExecuteReader(new RelationalCommandParameterObject(connection, dict, null, Dependencies.CurrentContext.Context, null));
            // ConsumeResultSet propagates the returned values into the command at commandPosition.
            ConsumeResultSet(commandPosition, dataReader);
        }

        /// <summary>
        /// Keys each column by the parameter it uses, preferring the current-value name. A column
        /// with both parameters is keyed only by its current name, yet both callers still add both
        /// of its parameters. Dictionary.Add throws if two columns share a name, and the capacity
        /// is just the batch's parameter count.
        /// </summary>
        private Dictionary<string, IColumnModification> ColumnModificationsByParameterName(IReadOnlyList<IColumnModification> columnModifications)
        {
            var dict = new Dictionary<string, IColumnModification>(ParameterValues.Count());
            foreach (var o in columnModifications)
            {
                if (o.UseCurrentValueParameter)
                {
                    dict.Add(o.ParameterName, o);
                }
                else if (o.UseOriginalValueParameter)
                {
                    dict.Add(o.OriginalParameterName, o);
                }
            }
            return dict;
        }

        /// <summary>
        ///  执行数据修改的情况
        /// </summary>
        /// <param name="command"></param>
        /// <param name="commandText"></param>
        /// <param name="connection"></param>
        private void GenerateAndRunModificationCommand(IReadOnlyModificationCommand command, string commandText, IRelationalConnection connection)
        {
            // Written columns are bound first and condition columns after them, each group in
            // ascending parameter number.
            var builder = Dependencies.CommandBuilderFactory.Create().Append(commandText);
            var dict = new Dictionary<string, object>();
            foreach (var o in ColumnModificationsByParameterName(command.ColumnModifications.Where(o => o.IsWrite).ToList()).OrderBy(o => Convert.ToInt32(o.Key.Replace("p", ""))))
            {
                var col = o.Value;
                if (col.UseCurrentValueParameter)
                {

                    builder.AddParameter(col.ParameterName, $":{col.ParameterName}", col.TypeMapping, col.IsNullable, ParameterDirection.Input);
                    dict.Add(col.ParameterName, col.Value);
                }

                if (col.UseOriginalValueParameter)
                {
                    builder.AddParameter(col.OriginalParameterName, $":{col.OriginalParameterName}", col.TypeMapping, col.IsNullable, ParameterDirection.Input);
                    dict.Add(col.OriginalParameterName, col.OriginalValue);
                }

            }
            var conditionColumns = command.ColumnModifications.Where(o => o.IsCondition).ToList();
            foreach (var o in ColumnModificationsByParameterName(conditionColumns).OrderBy(o => Convert.ToInt32(o.Key.Replace("p", ""))))
            {
                var col = o.Value;
                if (col.UseCurrentValueParameter)
                {
                    builder.AddParameter(col.ParameterName, $":{col.ParameterName}", col.TypeMapping, col.IsNullable, ParameterDirection.Input);
                    dict.Add(col.ParameterName, col.Value);
                }

                if (col.UseOriginalValueParameter)
                {
                    builder.AddParameter(col.OriginalParameterName, $":{col.OriginalParameterName}", col.TypeMapping, col.IsNullable, ParameterDirection.Input);
                    dict.Add(col.OriginalParameterName, col.OriginalValue);
                }

            }
            var sqlCommand = new RawSqlCommand(builder.Build(), dict);
            // Runs as a non-query; the returned affected count is not used here.
            sqlCommand.RelationalCommand.ExecuteNonQuery(new RelationalCommandParameterObject(connection, dict, null, Dependencies.CurrentContext.Context, null));
        }

        /// <summary>
        /// Writes the SQL for one command according to its state and stores the mapping the
        /// generator returns at commandPosition, replacing the one built for the batch; any other
        /// state produces an empty string and keeps the old mapping.
        /// </summary>
        private string GenerateCommandText(IReadOnlyModificationCommand command, int commandPosition)
        {
            var stringBuilder = new StringBuilder();
            switch (command.EntityState)
            {
                case EntityState.Added:
                    ResultSetMappings[commandPosition] = UpdateSqlGenerator.AppendInsertOperation(
                        stringBuilder, command, commandPosition);
                    break;

                case EntityState.Modified:
                    ResultSetMappings[commandPosition] = UpdateSqlGenerator.AppendUpdateOperation(
                        stringBuilder, command, commandPosition);
                    break;

                case EntityState.Deleted:
                    ResultSetMappings[commandPosition] = UpdateSqlGenerator.AppendDeleteOperation(
                        stringBuilder, command, commandPosition);
                    break;
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        ///     “AffectedCountModificationCommandBatch”在达到最大大小之前进行批处理，
        ///     因为随着批处理大小的增加，ADO.NET中的内部计数校验可能会变慢。
        /// </summary>
        /// <remarks>
        ///     同时因为脚本的大小和sql中参数的数量限制
        /// </remarks>
        protected override bool IsValid() => SqlBuilder.Length < MaxScriptLength && ParameterValues.Count + 1 < MaxParameterCount;

        /// <summary>
        /// Writes all buffered inserts into SqlBuilder as one bulk statement, adds each command's
        /// parameters in buffer order and gives each command the returned mapping. The buffer is
        /// not cleared here; AddCommand clears it after each call.
        /// </summary>
        private void ApplyPendingBulkInsertCommands()
        {
            if (_pendingBulkInsertCommands.Count == 0)
            {
                return;
            }

            // Position of the first buffered command, since every earlier command already has a
            // mapping.
            var commandPosition = ResultSetMappings.Count;
            var resultSetMapping = UpdateSqlGenerator.AppendBulkInsertOperation(
                SqlBuilder,
                _pendingBulkInsertCommands,
                commandPosition, out _);
            foreach (var modCmd in _pendingBulkInsertCommands)
            {
                AddParameters(modCmd);
                ResultSetMappings.Add(resultSetMapping);
            }

            // When the statement returns rows, the last command's mapping becomes LastInResultSet
            // to mark where the shared result set ends; e.g. three inserts get mapping, mapping,
            // LastInResultSet.
            if (resultSetMapping != ResultSetMapping.NoResults)
            {
                ResultSetMappings[ResultSetMappings.Count - 1] = ResultSetMapping.LastInResultSet;
            }
        }

        /// <summary>
        /// Added commands are deferred into the buffer instead of written at once; compatibility is
        /// checked only against the first buffered command, which is enough because every entry
        /// matches it.
        /// </summary>
        protected override void AddCommand(IReadOnlyModificationCommand modificationCommand)
        {
            // If commands can be batched, don't add immediately - buffer them for bulk insert
            if (modificationCommand.EntityState == EntityState.Added)
            {
                // Flush any pending commands that can't be batched together
                if (_pendingBulkInsertCommands.Count > 0 &&
                    !CanBeInsertedInSameStatement(_pendingBulkInsertCommands[0], modificationCommand))
                {
                    // An incompatible insert flushes the current group and then starts a new group
                    // of its own.
                    ApplyPendingBulkInsertCommands();
                    _pendingBulkInsertCommands.Clear();
                }

                _pendingBulkInsertCommands.Add(modificationCommand);

                return;
            }

            // If a non-batchable, non-insert command is being added, flush all the previous insert commands
            if (_pendingBulkInsertCommands.Count > 0)
            {
                // Buffered inserts are written before the other command, so SQL and result set
                // mappings stay in the order the commands were added.
                ApplyPendingBulkInsertCommands();
                _pendingBulkInsertCommands.Clear();
            }

            base.AddCommand(modificationCommand);
        }
        /// <summary>
        ///     先添加非条件列的参数，再添加条件列的参数
        /// </summary>
        protected override void AddParameters(IReadOnlyModificationCommand modificationCommand)
        {
            // For a command mapped to a stored procedure, only columns bound to procedure
            // parameters or its return value get parameters.
            var columnModifications
                = modificationCommand.StoreStoredProcedure != null
                    ? modificationCommand.ColumnModifications.Where(
                        c => c.Column is IStoreStoredProcedureParameter
                             || c.Column is IStoreStoredProcedureReturnValue)
                    : modificationCommand.ColumnModifications;
            foreach (var o in columnModifications.Where(o => !o.IsCondition))
            {
                AddParameter(o);
            }
            foreach (var o in columnModifications.Where(o => o.IsCondition))
            {
                AddParameter(o);
            }
        }

        public override void Complete(bool moreBatchesExpected)
        {
            // Buffered inserts are written first, so their SQL and mappings are part of the batch
            // that base.Complete finalizes.
            ApplyPendingBulkInsertCommands();
            base.Complete(moreBatchesExpected);
        }

        /// <summary>
        /// Runs the base asynchronous execution; a DbUpdateException caused by a GbsException is
        /// replaced by one with the provider's save-failed message, the same inner exception and
        /// the same entries.
        /// </summary>
        public async override Task ExecuteAsync(IRelationalConnection connection, CancellationToken cancellationToken = default)
        {
            try
            {
                await base.ExecuteAsync(connection, cancellationToken).ConfigureAwait(false);
            }
            catch (DbUpdateException ex) when (ex.InnerException is GbsException)
            {
                throw new DbUpdateException(
                   GBaseStrings.SaveChangesFailed, ex.InnerException, ex.Entries);
            }
        }

        /// <summary>
        /// Two inserts can share a statement only with the same table and schema and the same
        /// written and read column names in the same order; e.g. written columns (Id, Name) and
        /// (Name, Id) do not match.
        /// </summary>
        private static bool CanBeInsertedInSameStatement(IReadOnlyModificationCommand firstCommand, IReadOnlyModificationCommand secondCommand)
            => firstCommand.TableName == secondCommand.TableName
               && firstCommand.Schema == secondCommand.Schema
               && firstCommand.ColumnModifications.Where(o => o.IsWrite).Select(o => o.ColumnName)
                   .SequenceEqual(secondCommand.ColumnModifications.Where(o => o.IsWrite).Select(o => o.ColumnName))
               && firstCommand.ColumnModifications.Where(o => o.IsRead).Select(o => o.ColumnName)
                   .SequenceEqual(secondCommand.ColumnModifications.Where(o => o.IsRead).Select(o => o.ColumnName));
    }
}
