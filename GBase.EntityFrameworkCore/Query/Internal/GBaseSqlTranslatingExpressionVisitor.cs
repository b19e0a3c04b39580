/*
 * Translates EF.Functions.Match inside query expressions and hands every other method call to the
 * relational visitor. The factory makes one such visitor per query compilation, each built with
 * the shared dependencies.
 */
using System.Linq.Expressions;
using GBase.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Translates EF.Functions.Match, whose columns come as an array that the relational visitor
    /// can't translate, to GBase's full-text search: BTS_CONTAINS(column, pattern) for each column,
    /// any of them matching. The pattern's own syntax carries the search mode: plain terms for
    /// natural language, +term and -term for boolean mode.
    /// </summary>
    internal class GBaseSqlTranslatingExpressionVisitor : RelationalSqlTranslatingExpressionVisitor
    {
        public GBaseSqlTranslatingExpressionVisitor(
            RelationalSqlTranslatingExpressionVisitorDependencies dependencies,
            QueryCompilationContext queryCompilationContext,
            QueryableMethodTranslatingExpressionVisitor queryableMethodTranslatingExpressionVisitor)
            : base(dependencies, queryCompilationContext, queryableMethodTranslatingExpressionVisitor)
        {
        }

        protected override Expression VisitMethodCall(MethodCallExpression methodCallExpression)
        {
            // Match is handled here only when its columns are written as an array literal in the
            // query, such as new[] { x.Title, x.Body }; an array held in a variable goes to the
            // base visitor. Arguments[0] is EF.Functions itself.
            if (methodCallExpression.Method.DeclaringType != typeof(GBaseDbFunctionsExtensions)
                || methodCallExpression.Method.Name != nameof(GBaseDbFunctionsExtensions.Match)
                || methodCallExpression.Arguments[1] is not NewArrayExpression properties)
            {
                return base.VisitMethodCall(methodCallExpression);
            }

            var columns = properties.Expressions.Select(e => Translate(e)).ToList();
            var pattern = Translate(methodCallExpression.Arguments[2]);
            // If the pattern or any column cannot be translated, the whole call is reported as not
            // translatable rather than searching fewer columns.
            if (pattern == null || columns.Any(c => c == null))
            {
                return QueryCompilationContext.NotTranslatedExpression;
            }

            var f = Dependencies.SqlExpressionFactory;
            // The pattern takes each column's type mapping, so it is sent as that column's type.
            // Example: new[] { x.Title, x.Body } with pattern p gives BTS_CONTAINS(Title, p) OR
            // BTS_CONTAINS(Body, p). Only the pattern's nullability is marked as passing to the
            // result, so a null column does not by itself make the function null.
            return columns
                .Select(c => (SqlExpression)f.Function(
                    "BTS_CONTAINS", new[] { c, f.ApplyTypeMapping(pattern, c.TypeMapping) }, nullable: true,
                    argumentsPropagateNullability: new[] { false, true }, typeof(bool)))
                .Aggregate((left, right) => f.OrElse(left, right));
        }
    }

    internal class GBaseSqlTranslatingExpressionVisitorFactory : IRelationalSqlTranslatingExpressionVisitorFactory
    {
        private readonly RelationalSqlTranslatingExpressionVisitorDependencies _dependencies;

        public GBaseSqlTranslatingExpressionVisitorFactory(RelationalSqlTranslatingExpressionVisitorDependencies dependencies)
        {
            _dependencies = dependencies;
        }

        public RelationalSqlTranslatingExpressionVisitor Create(
            QueryCompilationContext queryCompilationContext,
            QueryableMethodTranslatingExpressionVisitor queryableMethodTranslatingExpressionVisitor)
            => new GBaseSqlTranslatingExpressionVisitor(_dependencies, queryCompilationContext, queryableMethodTranslatingExpressionVisitor);
    }
}
