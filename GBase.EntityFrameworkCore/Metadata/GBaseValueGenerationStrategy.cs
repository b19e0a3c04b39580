/*
 * Names three strategies for generating property values: none, an identity column, or a computed
 * column.
 */
using Microsoft.EntityFrameworkCore.Metadata;
using GBase.EntityFrameworkCore.Extensions;
using GBase.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace GBase.EntityFrameworkCore.Metadata
{
    public enum GBaseValueGenerationStrategy
    {
        None,
        IdentityColumn,
        ComputedColumn
    }
}
