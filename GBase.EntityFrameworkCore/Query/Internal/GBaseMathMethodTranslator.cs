/*
 * Maps calls to System.Math methods in a LINQ query onto SQL function expressions built through
 * the injected factory, and returns null for any method it does not recognize. Translate checks
 * three static tables in order: a dictionary of methods with a direct SQL function name, then the
 * Truncate overloads, then the Round overloads. Matching is by MethodInfo, so only the exact
 * overloads listed are translated. Every function produced is nullable, and each of its arguments
 * propagates null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GBase.EntityFrameworkCore.Utils;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Translates Math .NET methods to appropriate GBase functions and operators.
    /// </summary>
    internal class GBaseMathMethodTranslator : IMethodCallTranslator
    {
        /// <summary>
        /// Keys are resolved once, by reflection, for exact parameter types, so Math.Abs(int) and
        /// Math.Abs(double) are separate keys that both map to ABS. Only the one-argument Math.Log
        /// is listed (as LOGN), so the two-argument Log overload is not translated here. Every
        /// entry takes one or two parameters, which Translate relies on when it sizes and maps the
        /// arguments.
        /// </summary>
        private static readonly Dictionary<MethodInfo, string> _supportedMethodTranslations = new Dictionary<MethodInfo, string>
        {
             { typeof(Math).GetRuntimeMethod("Abs", new[] { typeof(decimal) }), "ABS" },
             { typeof(Math).GetRuntimeMethod("Abs", new[] { typeof(double) }), "ABS" },
             { typeof(Math).GetRuntimeMethod("Abs", new[] { typeof(float) }), "ABS" },
             { typeof(Math).GetRuntimeMethod("Abs", new[] { typeof(int) }), "ABS" },
             { typeof(Math).GetRuntimeMethod("Abs", new[] { typeof(long) }), "ABS" },
             { typeof(Math).GetRuntimeMethod("Abs", new[] { typeof(sbyte) }), "ABS" },
             { typeof(Math).GetRuntimeMethod("Abs", new[] { typeof(short) }), "ABS" },
             { typeof(Math).GetRuntimeMethod("Ceiling", new[] { typeof(decimal) }), "CEIL" },
             { typeof(Math).GetRuntimeMethod("Ceiling", new[] { typeof(double) }), "CEIL" },
             { typeof(Math).GetRuntimeMethod("Floor", new[] { typeof(decimal) }), "FLOOR" },
             { typeof(Math).GetRuntimeMethod("Floor", new[] { typeof(double) }), "FLOOR" },
             { typeof(Math).GetRuntimeMethod("Pow", new[] { typeof(double), typeof(double) }), "POW" },
             { typeof(Math).GetRuntimeMethod("Exp", new[] { typeof(double) }), "EXP" },
             { typeof(Math).GetRuntimeMethod("Log10", new[] { typeof(double) }), "LOG10" },
             { typeof(Math).GetRuntimeMethod("Log", new[] { typeof(double) }), "LOGN" },
             { typeof(Math).GetRuntimeMethod("Sqrt", new[] { typeof(double) }), "SQRT" },
             { typeof(Math).GetRuntimeMethod("Acos", new[] { typeof(double) }), "ACOS" },
             { typeof(Math).GetRuntimeMethod("Asin", new[] { typeof(double) }), "ASIN" },
             { typeof(Math).GetRuntimeMethod("Atan", new[] { typeof(double) }), "ATAN" },
             { typeof(Math).GetRuntimeMethod("Atan2", new[] { typeof(double), typeof(double) }), "ATAN2" },
             { typeof(Math).GetRuntimeMethod("Cos", new[] { typeof(double) }), "COS" },
             { typeof(Math).GetRuntimeMethod("Sin", new[] { typeof(double) }), "SIN" },
             { typeof(Math).GetRuntimeMethod("Tan", new[] { typeof(double) }), "TAN" },
             { typeof(Math).GetRuntimeMethod("Sign", new[] { typeof(decimal) }), "SIGN" },
             { typeof(Math).GetRuntimeMethod("Sign", new[] { typeof(double) }), "SIGN" },
             { typeof(Math).GetRuntimeMethod("Sign", new[] { typeof(float) }), "SIGN" },
             { typeof(Math).GetRuntimeMethod("Sign", new[] { typeof(int) }), "SIGN" },
             { typeof(Math).GetRuntimeMethod("Sign", new[] { typeof(long) }), "SIGN" },
             { typeof(Math).GetRuntimeMethod("Sign", new[] { typeof(sbyte) }), "SIGN" },
             { typeof(Math).GetRuntimeMethod("Sign", new[] { typeof(short) }), "SIGN" },
        };

        /// <summary>
        /// Truncate is kept out of the dictionary because its SQL form needs an extra constant
        /// argument, TRUNC(x, 0).
        /// </summary>
        private static readonly IEnumerable<MethodInfo> _truncateMethodInfos = new[]{
            typeof(Math).GetRuntimeMethod("Truncate", new[] { typeof(decimal) }),
            typeof(Math).GetRuntimeMethod("Truncate", new[] { typeof(double) }),
        };

        /// <summary>
        /// Both the one-argument and the digit-count forms are listed; the one-argument forms get a
        /// constant 0 supplied as the SQL digit count.
        /// </summary>
        private static readonly IEnumerable<MethodInfo> _roundMethodInfos = new[]
{
            typeof(Math).GetRuntimeMethod("Round", new[] { typeof(decimal) }),
            typeof(Math).GetRuntimeMethod("Round", new[] { typeof(double) }),
            typeof(Math).GetRuntimeMethod("Round", new[] { typeof(decimal), typeof(int) }),
            typeof(Math).GetRuntimeMethod("Round", new[] { typeof(double), typeof(int) })
        };

        /// <summary>
        /// Set once in the constructor and used to build every expression this translator returns.
        /// </summary>
        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public GBaseMathMethodTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        /// <summary>
        /// The instance is not used, because every Math method listed is static; a null result lets
        /// the provider try its other translators.
        /// </summary>
        public SqlExpression Translate(
                SqlExpression instance,
                MethodInfo method,
                IReadOnlyList<SqlExpression> arguments,
                IDiagnosticsLogger<DbLoggerCategory.Query> logger)
        {
            if (_supportedMethodTranslations.TryGetValue(method, out var sqlFunctionName))
            {
                // Infers one type mapping shared by both arguments, so in Pow(column, 2.0) the
                // literal takes the column's mapping. Only the first two arguments are read, which
                // covers every dictionary entry.
                var typeMapping = ExpressionExtensions.InferTypeMapping(
                        arguments.Count == 1
                            ? new[] { arguments[0] }
                            : new[] { arguments[0], arguments[1] });

                var newArguments = new SqlExpression[arguments.Count];
                // Arguments that already carry a mapping keep it; ones without one, such as
                // constants, get the inferred mapping.
                newArguments[0] = _sqlExpressionFactory.ApplyTypeMapping(arguments[0], typeMapping);
                if (arguments.Count == 2)
                {
                    // The second slot exists only for Pow and Atan2; for one-argument methods the
                    // array has length 1 and this step is skipped.
                    newArguments[1] = _sqlExpressionFactory.ApplyTypeMapping(arguments[1], typeMapping);
                }

                // NOTE: Pass through a type mapping only when necessary to disambiguate overloads.
                return _sqlExpressionFactory.Function(
                    sqlFunctionName,
                    newArguments,
                    nullable: true,
                    argumentsPropagateNullability: arguments.Count == 2
                        ? Statics.TrueArrays[2]
                        : Statics.TrueArrays[1],
                    method.ReturnType,
                    sqlFunctionName == "SIGN" ? null : typeMapping);
            }

            // Checked after the dictionary; Contains does a linear scan over just two entries.
            if (_truncateMethodInfos.Contains(method))
            {
                var floatingPointArgument = arguments[0];
                // Math.Truncate(x) becomes TRUNC(x, 0). The result reuses the argument's own type
                // mapping, and no inference is done.
                return _sqlExpressionFactory.Function(
                    "TRUNC",
                    new[] { floatingPointArgument, _sqlExpressionFactory.Constant(0) },
                    nullable: true,
                    argumentsPropagateNullability: Statics.TrueArrays[2],
                    method.ReturnType,
                    floatingPointArgument.TypeMapping);
            }

            if (_roundMethodInfos.Contains(method))
            {
                var floatingPointArgument = arguments[0];
                // Math.Round(x) becomes ROUND(x, 0), and Math.Round(x, 2) becomes ROUND(x, 2). The
                // digit count is passed on without a type mapping being applied.
                var numberOfDecimals = arguments.Count == 2 ? arguments[1] : _sqlExpressionFactory.Constant(0);
                return _sqlExpressionFactory.Function(
                    "ROUND",
                    new[] { floatingPointArgument, numberOfDecimals },
                    nullable: true,
                    argumentsPropagateNullability: Statics.TrueArrays[2],
                    method.ReturnType,
                    floatingPointArgument.TypeMapping);
            }

            // No table matched, so this translator declines the call.
            return null;
        }
    }
}
