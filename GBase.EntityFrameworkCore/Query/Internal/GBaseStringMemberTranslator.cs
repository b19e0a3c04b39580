/*
 * Maps a string's Length, read in a LINQ query, onto a SQL CHAR_LENGTH call that returns the
 * member's own return type; any other member, or Length on an instance that is not a string, gives
 * null and is left untranslated.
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
    /// Translates string.Length to CHAR_LENGTH.
    /// </summary>
    internal class GBaseStringMemberTranslator : IMemberTranslator
    {
        private readonly ISqlExpressionFactory _sqlExpressionFactory;

        public GBaseStringMemberTranslator(ISqlExpressionFactory sqlExpressionFactory)
        {
            _sqlExpressionFactory = sqlExpressionFactory;
        }

        /// <summary>
        /// A null instance, as for a static member, fails the instance?.Type test and so also gives
        /// null. The call is nullable, and Statics.TrueArrays[1] marks its one argument as passing
        /// NULL through, so the CHAR_LENGTH of NULL is NULL.
        /// </summary>
        public SqlExpression Translate(
            SqlExpression instance,
            MemberInfo member,
            Type returnType,
            IDiagnosticsLogger<DbLoggerCategory.Query> logger)
            => member.Name == nameof(string.Length) && instance?.Type == typeof(string)
                ? _sqlExpressionFactory.Function(
                    "CHAR_LENGTH", new[] { instance }, nullable: true, argumentsPropagateNullability: Statics.TrueArrays[1], returnType)
                : null;
    }
}
