/*
 * Writes query SQL for GBase by changing one operator of the relational generator: an addition
 * whose result type is string is written with ||. So x.First + x.Last becomes First || Last, while
 * numeric additions keep +. The factory makes a new generator on each Create, all sharing the same
 * dependencies.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Writes a query's SQL for GBase: strings are joined with ||, as GBase's + is arithmetic only.
    /// </summary>
    internal class GBaseQuerySqlGenerator : QuerySqlGenerator
    {
        public GBaseQuerySqlGenerator(QuerySqlGeneratorDependencies dependencies)
            : base(dependencies)
        {
        }

        protected override string GetOperator(SqlBinaryExpression binaryExpression)
            => binaryExpression.OperatorType == ExpressionType.Add && binaryExpression.Type == typeof(string)
                ? " || "
                : base.GetOperator(binaryExpression);
    }

    internal class GBaseQuerySqlGeneratorFactory : IQuerySqlGeneratorFactory
    {
        private readonly QuerySqlGeneratorDependencies _dependencies;

        public GBaseQuerySqlGeneratorFactory(QuerySqlGeneratorDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        public QuerySqlGenerator Create()
            => new GBaseQuerySqlGenerator(_dependencies);
    }
}
