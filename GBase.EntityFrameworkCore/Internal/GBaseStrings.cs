/*
 * Messages the provider shows to users, built as plain strings.
 */
namespace Microsoft.EntityFrameworkCore.GBase.Internal
{
    /// <summary>
    /// The provider's messages.
    /// </summary>
    public static class GBaseStrings
    {
        public static string SaveChangesFailed
            => "An error occurred while saving changes to the GBase database. See the inner exception for details.";

        /// <summary>
        /// The value is put into the message through its ToString, so any object can be passed.
        /// </summary>
        public static string InvalidTableToIncludeInScaffolding(object table)
            => $"The table name '{table}' given to scaffold is not valid: use 'table' or 'schema.table', with either part optionally in square brackets.";
    }
}
