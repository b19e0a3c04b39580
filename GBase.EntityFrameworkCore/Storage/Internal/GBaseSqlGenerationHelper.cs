/*
 * Gives EF Core GBase's parameter syntax, where names and placeholders start with a colon; the
 * StringBuilder overload writes the same text.
 */
using System.Text;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    /// <summary>
    /// Parameter names and their placeholders take the :name form.
    /// </summary>
    internal class GBaseSqlGenerationHelper : RelationalSqlGenerationHelper
    {
        public GBaseSqlGenerationHelper(RelationalSqlGenerationHelperDependencies dependencies)
            : base(dependencies)
        {
        }

        /// <summary>
        /// A name already starting with ':' is kept, so p0 and :p0 both give :p0 and no name gets a
        /// second colon.
        /// </summary>
        public override string GenerateParameterName(string name)
            => name.StartsWith(':') ? name : ":" + name;

        public override void GenerateParameterName(StringBuilder builder, string name)
            => builder.Append(GenerateParameterName(name));
    }
}
