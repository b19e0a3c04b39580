using Microsoft.EntityFrameworkCore.Metadata.Conventions;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;

namespace GBase.EntityFrameworkCore.Metadata.Conventions
{
    /// <summary>
    /// The relational model conventions, so the runtime model gets its own relational model.
    /// </summary>
    internal class GBaseConventionSetBuilder : RelationalConventionSetBuilder
    {
        public GBaseConventionSetBuilder(
            ProviderConventionSetBuilderDependencies dependencies,
            RelationalConventionSetBuilderDependencies relationalDependencies)
            : base(dependencies, relationalDependencies)
        {
        }
    }
}
