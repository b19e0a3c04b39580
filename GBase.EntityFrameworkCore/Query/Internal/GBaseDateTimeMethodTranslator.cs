/*
 * Maps DateTime.AddXxx calls in a query to GBase SQL. Only instance calls on DateTime with exactly
 * one argument are taken. Any other call, and any DateTime method without a case here such as
 * AddMilliseconds, returns null for other translators.
 */
using System.Reflection;
using GBase.EntityFrameworkCore.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Translates DateTime.AddXxx: months and years through ADD_MONTHS, the others through interval
    /// arithmetic.
    /// </summary>
    internal class GBaseDateTimeMethodTranslator : IMethodCallTranslator
    {
        private readonly GBaseSqlExpressionFactory _sqlExpressionFactory;

        public GBaseDateTimeMethodTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = (GBaseSqlExpressionFactory)sqlExpressionFactory;
        }

        public SqlExpression Translate(
            SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (method.DeclaringType != typeof(DateTime) || instance == null || arguments.Count != 1)
            {
                return null;
            }

            // Years are turned into months before ADD_MONTHS, so AddYears(2) gives ADD_MONTHS(d, 2
            // * 12). AddHours(n) gives d + INTERVAL(1) HOUR TO HOUR * n.
            return method.Name switch
            {
                nameof(DateTime.AddYears) => AddMonths(instance, _sqlExpressionFactory.Multiply(arguments[0], _sqlExpressionFactory.Constant(12))),
                nameof(DateTime.AddMonths) => AddMonths(instance, arguments[0]),
                nameof(DateTime.AddDays) => _sqlExpressionFactory.AddInterval(instance, "DAY", arguments[0]),
                nameof(DateTime.AddHours) => _sqlExpressionFactory.AddInterval(instance, "HOUR", arguments[0]),
                nameof(DateTime.AddMinutes) => _sqlExpressionFactory.AddInterval(instance, "MINUTE", arguments[0]),
                nameof(DateTime.AddSeconds) => _sqlExpressionFactory.AddInterval(instance, "SECOND", arguments[0]),
                _ => null,
            };
        }

        /// <summary>
        /// The result takes the instance's type mapping, so adding months to a column keeps that
        /// column's store type in the SQL that follows.
        /// </summary>
        private SqlExpression AddMonths(SqlExpression instance, SqlExpression months)
            => _sqlExpressionFactory.Function(
                "ADD_MONTHS", new[] { instance, months }, nullable: true, argumentsPropagateNullability: Statics.TrueArrays[2],
                typeof(DateTime), instance.TypeMapping);
    }
}
