using System;
using System.Reflection;
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace GBase.EntityFrameworkCore.Extensions
{
    //
    // 摘要:
    //     GBase specific extension methods for DatabaseFacade.
    public static class GBaseDatabaseFacadeExtensions
    {
        //
        // 摘要:
        //     Returns a value indicating whether the GBase database provider is in use.
        //
        // 參數:
        //   database:
        //     The facade from Microsoft.EntityFrameworkCore.DbContext.Database.
        //
        // 返回:
        //     A value indicating whether the GBase database provider is in use.
        public static bool IsGBase(this DatabaseFacade database)
        {
            // ProviderName is compared ordinally, so case-sensitively, with the simple name of the
            // assembly that defines GBaseOptionsExtension. The result therefore follows that
            // assembly's name, not a fixed string.
            return database.ProviderName.Equals(typeof(GBaseOptionsExtension).GetTypeInfo().Assembly
                .GetName().Name, StringComparison.Ordinal);
        }
    }
}
