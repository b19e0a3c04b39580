using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore.Query;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Gets access to SQL translators for the GBase database provider.
    /// </summary>
    internal class GBaseMethodCallTranslatorProvider : RelationalMethodCallTranslatorProvider
    {
        public GBaseMethodCallTranslatorProvider([NotNull] RelationalMethodCallTranslatorProviderDependencies dependencies)
                : base(dependencies)
        {
            // The cast requires the registered factory to be GBaseSqlExpressionFactory. Any other
            // implementation makes this constructor throw InvalidCastException.
            var sqlExpressionFactory = (GBaseSqlExpressionFactory)dependencies.SqlExpressionFactory;

            // Adds the provider's conversion, date, EF.Functions, math, ToString and string translators to those
            // the relational base class already registers.
            AddTranslators(
                new IMethodCallTranslator[] {
                     new GBaseConvertTranslator(sqlExpressionFactory),
                     new GBaseDateTimeMethodTranslator(sqlExpressionFactory),
                     new GBaseDbFunctionsTranslator(sqlExpressionFactory),
                     new GBaseMathMethodTranslator(sqlExpressionFactory),
                     new GBaseObjectToStringTranslator(sqlExpressionFactory),
                     new GBaseStringMethodTranslator(sqlExpressionFactory)}
            );
        }
    }
}
