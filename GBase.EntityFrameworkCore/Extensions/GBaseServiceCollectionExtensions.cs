/*
 * Registers the services that make up the GBase provider in the collection that EF Core builds its
 * internal service provider from. Each GBase implementation is offered with TryAdd, so a service
 * registered earlier wins and a GBase type only fills an empty slot. TryAddCoreServices then fills
 * the remaining slots with the relational defaults. The GBase options and connection are
 * registered as provider-specific services and exposed again under EF's own interfaces.
 */
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using GBase.EntityFrameworkCore.Metadata.Conventions;
using GBase.EntityFrameworkCore.Query.Internal;
using GBase.EntityFrameworkCore.Storage.Internal;
using GBase.EntityFrameworkCore.Update;
using GBase.EntityFrameworkCore.Utils;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.GBase.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.GBase.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Conventions.Infrastructure;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update;
using Microsoft.Extensions.DependencyInjection;

namespace GBase.EntityFrameworkCore.Extensions
{
    public static class GBaseServiceCollectionExtensions
    {
        /// <summary>
        /// Registers the GBase provider's services, then the relational core services that it
        /// does not replace.
        /// </summary>
        public static IServiceCollection AddEntityFrameworkGBase(this IServiceCollection serviceCollection)
        {
            Check.NotNull(serviceCollection, nameof(serviceCollection));

            // The order matters: the GBase registrations come before TryAddCoreServices because,
            // with TryAdd, the first registration of a service wins, and the core defaults would
            // otherwise take these slots. IRelationalConnection is forwarded to the scoped
            // IGBaseRelationalConnection, and ISingletonOptions to the singleton IGBaseOptions.
            // Each therefore resolves to the same instance as the GBase interface, and EF
            // initializes the options through ISingletonOptions.
            new EntityFrameworkRelationalServicesBuilder(serviceCollection)
                .TryAdd<LoggingDefinitions, GBaseLoggingDefinitions>()
                .TryAdd<IDatabaseProvider, DatabaseProvider<GBaseOptionsExtension>>()
                .TryAdd<IRelationalTypeMappingSource, GBaseTypeMappingSource>()
                .TryAdd<IProviderConventionSetBuilder, GBaseConventionSetBuilder>()
                .TryAdd<ISqlGenerationHelper, GBaseSqlGenerationHelper>()
                .TryAdd<IModificationCommandBatchFactory, GBaseModificationCommandBatchFactory>()
                .TryAdd<IUpdateSqlGenerator, GBaseUpdateSqlGenerator>()
                .TryAdd<IRelationalConnection>(p => p.GetRequiredService<IGBaseRelationalConnection>())
                .TryAdd<IRelationalDatabaseCreator, GBaseDatabaseCreator>()
                .TryAdd<ISqlExpressionFactory, GBaseSqlExpressionFactory>()
                .TryAdd<IMethodCallTranslatorProvider, GBaseMethodCallTranslatorProvider>()
                .TryAdd<IMemberTranslatorProvider, GBaseMemberTranslatorProvider>()
                .TryAdd<IRelationalSqlTranslatingExpressionVisitorFactory, GBaseSqlTranslatingExpressionVisitorFactory>()
                .TryAdd<IQuerySqlGeneratorFactory, GBaseQuerySqlGeneratorFactory>()
                .TryAdd<ISingletonOptions, IGBaseOptions>(p => p.GetRequiredService<IGBaseOptions>())
                .TryAddProviderSpecificServices(
                    b => b
                        .TryAddSingleton<IGBaseOptions, GBaseOptions>()
                        .TryAddScoped<IGBaseRelationalConnection, GBaseRelationalConnection>())
                .TryAddCoreServices();

            return serviceCollection;
        }
    }
}
