using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Microsoft.EntityFrameworkCore.GBase.Internal
{
    /// <summary>
    /// The provider's logging definitions: the relational ones.
    /// </summary>
    public class GBaseLoggingDefinitions : RelationalLoggingDefinitions
    {
    }
}
