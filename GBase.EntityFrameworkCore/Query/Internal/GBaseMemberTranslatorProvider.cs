/*
 * Adds the provider's date/time and string member translators to those the relational base
 * provider uses for member accesses in queries. Both translators share the SQL expression factory
 * taken from the dependencies.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore.Query;

namespace GBase.EntityFrameworkCore.Query.Internal
{
    /// <summary>
    /// Gets access to SQL translators for the GBase database provider.
    /// </summary>
    internal class GBaseMemberTranslatorProvider : RelationalMemberTranslatorProvider
    {
        public GBaseMemberTranslatorProvider([NotNull] RelationalMemberTranslatorProviderDependencies dependencies)
                : base(dependencies)
        {
            var sqlExpressionFactory = dependencies.SqlExpressionFactory;

            AddTranslators(
                new IMemberTranslator[]{
                     new GBaseDateTimeMemberTranslator(sqlExpressionFactory),
                     new GBaseStringMemberTranslator(sqlExpressionFactory),
                });
        }
    }
}
