/*
 * Turns string method calls in a LINQ query into SQL. Static IsNullOrEmpty and IsNullOrWhiteSpace
 * become NULL-or-empty tests, and instance methods become UPPER, LOWER, TRIM, SUBSTR, REPLACE,
 * INSTR, RIGHT and CHAR_LENGTH calls or comparisons built on them. Translate picks the case from
 * the method name and argument count. It then hands each SQL function to the private Function
 * helpers, which give all string arguments one inferred type mapping before building the call. A
 * call it does not recognise gives null.
 */
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Translates string methods to GBase's string functions; the overloads with other argument
    /// types (chars, comparisons, cultures) are left untranslated.
    /// </summary>
    internal class GBaseStringMethodTranslator : IMethodCallTranslator
    {
        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public GBaseStringMethodTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        public SqlExpression Translate(
            SqlExpression instance,
            MethodInfo method,
            IReadOnlyList<SqlExpression> arguments,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            // Only methods declared on string whose parameters are all string or int pass this
            // check; Contains(char) or StartsWith(string, StringComparison) give null here. A
            // parameterless method passes, since Any over no parameters is false.
            if (method.DeclaringType != typeof(string)
                || method.GetParameters().Any(p => p.ParameterType != typeof(string) && p.ParameterType != typeof(int)))
            {
                return null;
            }

            var f = _sqlExpressionFactory;
            // A null instance means a static call, so the value tested is the first argument.
            // IsNullOrWhiteSpace compares TRIM(value) with '', so a value made only of spaces
            // matches.
            if (instance == null)
            {
                var value = arguments[0];
                return method.Name switch
                {
                    nameof(string.IsNullOrEmpty) => f.OrElse(f.IsNull(value), f.Equal(value, f.Constant(string.Empty))),
                    nameof(string.IsNullOrWhiteSpace) => f.OrElse(f.IsNull(value), f.Equal(Function("TRIM", value), f.Constant(string.Empty))),
                    _ => null,
                };
            }

            // Instance methods are matched on name and argument count. .NET counts from 0 while
            // SUBSTR and INSTR count from 1, so Substring(2) becomes SUBSTR(s, 2 + 1). A match at
            // SQL position 3 gives IndexOf 2, and no match gives INSTR 0 and so -1. StartsWith and
            // EndsWith compare the first or last CHAR_LENGTH(arg) characters with the argument.
            return (method.Name, arguments.Count) switch
            {
                (nameof(string.ToUpper), 0) => Function("UPPER", instance),
                (nameof(string.ToLower), 0) => Function("LOWER", instance),
                (nameof(string.Trim), 0) => Function("TRIM", instance),
                (nameof(string.TrimStart), 0) => Function("LTRIM", instance),
                (nameof(string.TrimEnd), 0) => Function("RTRIM", instance),
                (nameof(string.Substring), 1) => Function("SUBSTR", instance, f.Add(arguments[0], f.Constant(1))),
                (nameof(string.Substring), 2) => Function("SUBSTR", instance, f.Add(arguments[0], f.Constant(1)), arguments[1]),
                (nameof(string.Replace), 2) => Function("REPLACE", instance, arguments[0], arguments[1]),
                (nameof(string.IndexOf), 1) => f.Subtract(Function("INSTR", typeof(int), instance, arguments[0]), f.Constant(1)),
                (nameof(string.Contains), 1) => f.GreaterThan(Function("INSTR", typeof(int), instance, arguments[0]), f.Constant(0)),
                (nameof(string.StartsWith), 1) => f.Equal(
                    Function("SUBSTR", instance, f.Constant(1), Function("CHAR_LENGTH", typeof(int), arguments[0])), arguments[0]),
                (nameof(string.EndsWith), 1) => f.Equal(
                    Function("RIGHT", instance, Function("CHAR_LENGTH", typeof(int), arguments[0])), arguments[0]),
                _ => null,
            };
        }

        /// <summary>
        /// Shorthand for a function whose result is a string.
        /// </summary>
        private SqlExpression Function(string name, params SqlExpression[] arguments)
            => Function(name, typeof(string), arguments);

        /// <summary>
        /// The string arguments share one inferred string mapping, so parameters take the
        /// column's store type.
        /// </summary>
        private SqlExpression Function(string name, Type returnType, params SqlExpression[] arguments)
        {
            // For SUBSTR(name, @p + 1), the string mapping comes from the name column alone. A
            // string parameter beside that column would take the same mapping, and the int
            // expression gets its default mapping instead.
            var stringTypeMapping = ExpressionExtensions.InferTypeMapping(arguments.Where(a => a.Type == typeof(string)).ToArray());
            arguments = arguments
                .Select(a => a.Type == typeof(string) ? _sqlExpressionFactory.ApplyTypeMapping(a, stringTypeMapping) : _sqlExpressionFactory.ApplyDefaultTypeMapping(a))
                .ToArray();
            // Every argument is marked as passing NULL through, so any NULL argument makes the
            // call NULL. Only a string result carries the inferred string mapping; int results
            // such as INSTR's get none here.
            return _sqlExpressionFactory.Function(
                name, arguments, nullable: true, argumentsPropagateNullability: arguments.Select(_ => true).ToArray(), returnType,
                returnType == typeof(string) ? stringTypeMapping : null);
        }
    }
}
