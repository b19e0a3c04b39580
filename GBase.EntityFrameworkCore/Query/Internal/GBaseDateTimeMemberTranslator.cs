/*
 * Maps DateTime properties read in a query to GBase SQL. Members of other types, and DateTime
 * members with no case here, return null so other member translators can handle them. The
 * constructor casts the injected factory to GBaseSqlExpressionFactory, so it needs the GBase
 * factory the provider registers; that factory's AddInterval, UnaryFunction and IntegerDifference
 * build the SQL below.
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
    /// Translates DateTime members to GBase's CURRENT, TODAY and date functions.
    /// </summary>
    internal class GBaseDateTimeMemberTranslator : IMemberTranslator
    {
        private readonly GBaseSqlExpressionFactory _sqlExpressionFactory;

        public GBaseDateTimeMemberTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = (GBaseSqlExpressionFactory)sqlExpressionFactory;
        }

        public SqlExpression Translate(
            SqlExpression instance,
            MemberInfo member,
            Type returnType,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (member.DeclaringType != typeof(DateTime))
            {
                return null;
            }

            switch (member.Name)
            {
                case nameof(DateTime.Now):
                    return _sqlExpressionFactory.NiladicFunction("CURRENT", false, returnType);
                case nameof(DateTime.Today):
                    return _sqlExpressionFactory.NiladicFunction("TODAY", false, returnType);
                // The epoch literal is written as a raw SQL fragment, so it reaches GBase
                // unchanged.
                case nameof(DateTime.UtcNow):
                    // UTC seconds since the epoch, added to the epoch.
                    return _sqlExpressionFactory.AddInterval(
                        _sqlExpressionFactory.Fragment("DATETIME(1970-01-01 00:00:00) YEAR TO SECOND"),
                        "SECOND",
                        _sqlExpressionFactory.UnaryFunction("DBINFO", _sqlExpressionFactory.Constant("utc_current"), typeof(long)));
                // DATE keeps the day and drops the time of day, as DateTime.Date does.
                case nameof(DateTime.Date):
                    return _sqlExpressionFactory.UnaryFunction("DATE", instance, returnType);
                // The six parts share one case: the member name in upper case is used as the
                // function name, so Year becomes YEAR(x) and Second becomes SECOND(x).
                case nameof(DateTime.Year):
                case nameof(DateTime.Month):
                case nameof(DateTime.Day):
                case nameof(DateTime.Hour):
                case nameof(DateTime.Minute):
                case nameof(DateTime.Second):
                    return _sqlExpressionFactory.UnaryFunction(member.Name.ToUpperInvariant(), instance, returnType);
                // Example: for 2024-03-01 14:30, DATE gives 2024-03-01 and MDY(1, 1, 2024) gives
                // 2024-01-01. Their difference is 60 days, and adding one gives 61. DATE strips
                // the time first, so the difference is a whole number of days.
                case nameof(DateTime.DayOfYear):
                    // Days since January 1 of the same year, plus one.
                    return _sqlExpressionFactory.Add(
                        _sqlExpressionFactory.IntegerDifference(
                            _sqlExpressionFactory.UnaryFunction("DATE", instance, typeof(DateTime)),
                            _sqlExpressionFactory.Function(
                                "MDY",
                                new[] { _sqlExpressionFactory.Constant(1), _sqlExpressionFactory.Constant(1), _sqlExpressionFactory.UnaryFunction("YEAR", instance, typeof(int)) },
                                nullable: true, argumentsPropagateNullability: Statics.TrueArrays[3], typeof(DateTime))),
                        _sqlExpressionFactory.Constant(1));
                case nameof(DateTime.DayOfWeek):
                    // WEEKDAY counts from 0 for Sunday, as DayOfWeek does.
                    return _sqlExpressionFactory.UnaryFunction("WEEKDAY", instance, returnType);
            }

            return null;
        }
    }
}
