/*
 * Turns calls to the GBaseDbFunctionsExtensions methods in a query into SQL; calls declared
 * elsewhere, and names with no case below, return null. arguments[0] is the EF.Functions instance
 * that the methods extend, so the values start at arguments[1].
 */
using System.Reflection;
using GBase.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Translates the EF.Functions helpers of GBaseDbFunctionsExtensions: DateDiffXxx counts the
    /// boundaries crossed as their bodies do, Like becomes LIKE over the match expression as text.
    /// </summary>
    internal class GBaseDbFunctionsTranslator : IMethodCallTranslator
    {
        private readonly GBaseSqlExpressionFactory _sqlExpressionFactory;

        public GBaseDbFunctionsTranslator(GBaseSqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        public SqlExpression Translate(
            SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (method.DeclaringType != typeof(GBaseDbFunctionsExtensions))
            {
                return null;
            }

            var f = _sqlExpressionFactory;
            if (method.Name == nameof(GBaseDbFunctionsExtensions.Like))
            {
                // A match expression that is not a string is cast to text first, since LIKE
                // compares strings; a fourth argument is the escape character.
                var matchExpression = arguments[1].Type == typeof(string) ? arguments[1] : f.Convert(arguments[1], typeof(string));
                return arguments.Count == 4
                    ? f.Like(matchExpression, arguments[2], arguments[3])
                    : f.Like(matchExpression, arguments[2]);
            }

            var start = arguments[1];
            var end = arguments[2];
            // Each helper builds one unit from the next coarser one: the coarser count times the
            // units per step, plus the difference of the finer part. Example, DateDiffHour from
            // 2024-01-01 23:00 to 2024-01-02 01:00: Days gives 1, times 24 is 24, plus HOUR(end) -
            // HOUR(start) = 1 - 23 = -22, which gives 2.
            SqlExpression Diff(string part) => f.Subtract(f.UnaryFunction(part, end, typeof(int)), f.UnaryFunction(part, start, typeof(int)));
            SqlExpression Scale(SqlExpression coarse, int factor, string part) => f.Add(f.Multiply(coarse, f.Constant(factor)), Diff(part));
            SqlExpression Days() => f.IntegerDifference(f.UnaryFunction("DATE", end, typeof(DateTime)), f.UnaryFunction("DATE", start, typeof(DateTime)));
            SqlExpression Hours() => Scale(Days(), 24, "HOUR");
            SqlExpression Minutes() => Scale(Hours(), 60, "MINUTE");
            SqlExpression Seconds() => Scale(Minutes(), 60, "SECOND");

            // Example, DateDiffMonth from 2023-11-15 to 2024-02-01: (2024 - 2023) * 12 + (2 - 11)
            // = 3. DateDiffMicrosecond is seconds times 1000000, so fractions of a second add
            // nothing to it.
            return method.Name switch
            {
                nameof(GBaseDbFunctionsExtensions.DateDiffYear) => Diff("YEAR"),
                nameof(GBaseDbFunctionsExtensions.DateDiffMonth) => Scale(Diff("YEAR"), 12, "MONTH"),
                nameof(GBaseDbFunctionsExtensions.DateDiffDay) => Days(),
                nameof(GBaseDbFunctionsExtensions.DateDiffHour) => Hours(),
                nameof(GBaseDbFunctionsExtensions.DateDiffMinute) => Minutes(),
                nameof(GBaseDbFunctionsExtensions.DateDiffSecond) => Seconds(),
                nameof(GBaseDbFunctionsExtensions.DateDiffMicrosecond) => f.Multiply(Seconds(), f.Constant(1000000)),
                _ => null,
            };
        }
    }
}
