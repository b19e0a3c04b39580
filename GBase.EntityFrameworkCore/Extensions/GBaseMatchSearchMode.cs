/*
 * Lists the modes a full-text match search can run in.
 */
namespace GBase.EntityFrameworkCore.Extensions
{
    public enum GBaseMatchSearchMode
    {
        NaturalLanguage,
        NaturalLanguageWithQueryExpansion,
        Boolean
    }
}
