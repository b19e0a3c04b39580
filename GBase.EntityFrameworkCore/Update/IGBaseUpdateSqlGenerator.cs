/*
 * Extends the update SQL generator with a bulk insert operation. The batch calls it to append one
 * statement for a group of compatible buffered insert commands and gets back the result set
 * mapping those commands share.
 */
using System.Collections.Generic;
using System.Text;
using Microsoft.EntityFrameworkCore.Update;


namespace GBase.EntityFrameworkCore.Update
{
    /// <summary>
    ///     由{GBaseModificationCommandBatch}使用的SQL生成器接口
    /// </summary>
    internal interface IGBaseUpdateSqlGenerator : IUpdateSqlGenerator
    {
        /// <summary>
        ///     批量插入操作，用于待插入的command分组成功后使用。用来提高数据操作的效率
        ///     当多个insert操作可以合并在一个sql语句中时，尝试进行合并。
        /// </summary>
        /// <param name="commandStringBuilder"> sql语句的构建器 </param>
        /// <param name="modificationCommands"> 具有相同列的数据 </param>
        /// <param name="commandPosition"> command中的偏移量</param>
        /// <param name="requiresTransaction">是否需要事务</param>
        /// <returns> 操作结果映射的插入操作 </returns>
        ResultSetMapping AppendBulkInsertOperation(
            StringBuilder commandStringBuilder,
            IReadOnlyList<IReadOnlyModificationCommand> modificationCommands,
            int commandPosition, out bool requiresTransaction);

        /// <summary>
        /// Default implementation that forwards to the overload above and discards the transaction
        /// flag, for callers that do not need it.
        /// </summary>
        ResultSetMapping AppendBulkInsertOperation(
            StringBuilder commandStringBuilder,
            IReadOnlyList<IReadOnlyModificationCommand> modificationCommands,
            int commandPosition)=>AppendBulkInsertOperation(commandStringBuilder, modificationCommands,commandPosition,out var _);
    }
}
