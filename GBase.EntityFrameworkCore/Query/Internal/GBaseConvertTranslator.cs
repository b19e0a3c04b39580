/*
 * Turns a Convert.ToXxx call in a query into a SQL CAST to the store type of the method's return
 * type. A call is taken only if Convert declares it, its name is in the supported list, it has one
 * argument, and that argument's parameter type is one of the supported types. Otherwise null is
 * returned and the call is left to other translators. Example: Convert.ToInt64(x.Price), with its
 * decimal parameter, becomes a CAST of Price to the long mapping, while Convert.ToInt32(DateTime)
 * returns null.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Translates Convert.ToXxx between the mapped types to a CAST to the target's store type.
    /// </summary>
    internal class GBaseConvertTranslator : IMethodCallTranslator
    {
        private static readonly string[] _supportedMethodNames =
        {
            nameof(Convert.ToBoolean), nameof(Convert.ToDecimal), nameof(Convert.ToDouble), nameof(Convert.ToInt16),
            nameof(Convert.ToInt32), nameof(Convert.ToInt64), nameof(Convert.ToString),
        };

        private static readonly Type[] _supportedTypes =
        {
            typeof(bool), typeof(decimal), typeof(double), typeof(float), typeof(short), typeof(int), typeof(long), typeof(string),
        };

        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public GBaseConvertTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        public SqlExpression Translate(
            SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
            => method.DeclaringType == typeof(Convert)
               && _supportedMethodNames.Contains(method.Name)
               && arguments.Count == 1
               && _supportedTypes.Contains(method.GetParameters()[0].ParameterType)
                ? _sqlExpressionFactory.Convert(arguments[0], method.ReturnType)
                : null;
    }
}
