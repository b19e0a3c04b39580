using System.Linq.Expressions;
using GBase.EntityFrameworkCore.Utils;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Builds the SQL expressions of GBase queries, with GBase's interval arithmetic.
    /// </summary>
    internal class GBaseSqlExpressionFactory : SqlExpressionFactory
    {
        private readonly IRelationalTypeMappingSource _typeMappingSource;

        public GBaseSqlExpressionFactory(SqlExpressionFactoryDependencies dependencies)
            : base(dependencies)
        {
            _typeMappingSource = dependencies.TypeMappingSource;
        }

        /// <summary>
        /// date + INTERVAL(1) unit TO unit * amount, e.g. AddDays(n) gives
        /// d + INTERVAL(1) DAY TO DAY * n.
        /// </summary>
        public virtual SqlExpression AddInterval(SqlExpression date, string unit, SqlExpression amount)
        {
            amount = ApplyDefaultTypeMapping(amount);
            date = ApplyDefaultTypeMapping(date);
            return new SqlBinaryExpression(
                ExpressionType.Add,
                date,
                new SqlBinaryExpression(
                    ExpressionType.Multiply, Fragment($"INTERVAL(1) {unit} TO {unit}"), amount, amount.Type, amount.TypeMapping),
                typeof(DateTime),
                date.TypeMapping ?? _typeMappingSource.FindMapping(typeof(DateTime)));
        }

        /// <summary>
        /// A one-argument GBase function whose result is null when its argument is, e.g. YEAR(d).
        /// </summary>
        public virtual SqlExpression UnaryFunction(string name, SqlExpression argument, Type returnType)
            => Function(name, new[] { argument }, nullable: true, argumentsPropagateNullability: Statics.TrueArrays[1], returnType);

        /// <summary>
        /// A difference typed as int, e.g. of two dates, whose own subtraction keeps no CLR type.
        /// </summary>
        public virtual SqlExpression IntegerDifference(SqlExpression left, SqlExpression right)
            => new SqlBinaryExpression(
                ExpressionType.Subtract, ApplyDefaultTypeMapping(left), ApplyDefaultTypeMapping(right), typeof(int),
                _typeMappingSource.FindMapping(typeof(int)));
    }
}
