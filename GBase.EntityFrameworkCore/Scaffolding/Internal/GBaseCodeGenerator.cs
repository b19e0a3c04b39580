using System;
using System.Reflection;
using GBase.EntityFrameworkCore.Infrastructure;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Scaffolding;

namespace GBase.EntityFrameworkCore.Scaffolding.Internal;

/// <summary>
///     Overrides the default provider code generator to use GBase-specific API.
/// </summary>
internal class GBaseCodeGenerator : ProviderCodeGenerator
{
    /// <summary>
    ///     A reference to <see cref="GBaseDbContextOptionsExtensions.UseGBase(DbContextOptionsBuilder, string?, Action{GBaseDbContextOptionsBuilder}?)" />
    ///     method info in this compilation.
    /// </summary>
    private static readonly MethodInfo UseGBaseMethodInfo = typeof(GBaseDbContextOptionsExtensions).GetRuntimeMethod(
        nameof(GBaseDbContextOptionsExtensions.UseGBase),
        [typeof(DbContextOptionsBuilder), typeof(string), typeof(Action<GBaseDbContextOptionsBuilder>)])!;

    /// <summary>
    ///     Initializes a new instance of the <see cref="GBaseCodeGenerator" /> class.
    /// </summary>
    /// <param name="dependencies"> The dependencies. </param>
    public GBaseCodeGenerator([NotNull] ProviderCodeGeneratorDependencies dependencies)
        : base(dependencies)
    {
    }

    /// <inheritdoc />
    public override MethodCallCodeFragment GenerateUseProvider(string? connectionString, MethodCallCodeFragment? providerOptions) =>
        new(
            UseGBaseMethodInfo,
            providerOptions == null
                ? [connectionString]
                : [connectionString, new NestedClosureCodeFragment("x", providerOptions)]);
}
