/*
 * Translates a ToString() call with no arguments on an instance in a query; nullable types are
 * unwrapped first. Strings are returned unchanged, and bools become a CASE that yields 'True' when
 * the value equals true and 'False' otherwise. The listed types are cast to string, and any other
 * type, as well as any static or argument-taking call, returns null.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Translates ToString() of the mapped types: a CAST to varchar, and True or False for bool.
    /// </summary>
    internal class GBaseObjectToStringTranslator : IMethodCallTranslator
    {
        private static readonly Type[] _supportedTypes =
        {
            typeof(short), typeof(int), typeof(long), typeof(decimal), typeof(double), typeof(float), typeof(Guid), typeof(DateTime),
        };

        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public GBaseObjectToStringTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        public SqlExpression Translate(
            SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (instance == null || method.Name != nameof(ToString) || arguments.Count != 0)
            {
                return null;
            }

            // Unwrapping lets int? and DateTime? follow the same rules as int and DateTime.
            var type = Nullable.GetUnderlyingType(instance.Type) ?? instance.Type;
            if (type == typeof(string))
            {
                // A string's ToString is the string itself, so no SQL is added.
                return instance;
            }

            if (type == typeof(bool))
            {
                return _sqlExpressionFactory.Case(
                    new[] { new CaseWhenClause(_sqlExpressionFactory.Equal(instance, _sqlExpressionFactory.Constant(true)), _sqlExpressionFactory.Constant("True")) },
                    _sqlExpressionFactory.Constant("False"));
            }

            return _supportedTypes.Contains(type) ? _sqlExpressionFactory.Convert(instance, typeof(string)) : null;
        }
    }
}
