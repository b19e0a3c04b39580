/*
 * Registers the services that EF Core design-time tools need to scaffold a GBase database. The
 * assembly attribute names this class by its full type name so the tools can find it.
 */
using GBase.EntityFrameworkCore.Scaffolding.Internal;
using GBase.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;

[assembly: DesignTimeProviderServices("GBase.EntityFrameworkCore.Design.Internal.GBaseDesignTimeServices")]

namespace GBase.EntityFrameworkCore.Design.Internal
{
    // This class used by Scaffold to register EF services
    internal class GBaseDesignTimeServices : IDesignTimeServices
    {
        public void ConfigureDesignTimeServices(IServiceCollection serviceCollection)
        {
            serviceCollection.AddEntityFrameworkGBase();
            // TryAdd skips any service type that is already registered, so these three
            // implementations apply only when nothing earlier supplied them; TryAddCoreServices
            // then fills in the remaining relational defaults.
            new EntityFrameworkRelationalDesignServicesBuilder(serviceCollection)
                .TryAdd<IAnnotationCodeGenerator, GBaseAnnotationCodeGenerator>()
                .TryAdd<IDatabaseModelFactory, GBaseDatabaseModelFactory>()
                .TryAdd<IProviderConfigurationCodeGenerator, GBaseCodeGenerator>()
                .TryAddCoreServices();
        }
    }
}
