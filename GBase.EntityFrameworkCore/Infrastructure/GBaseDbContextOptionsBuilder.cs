using System;
using System.Collections.Generic;
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using GBase.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Internal;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.Update.Internal;

namespace GBase.EntityFrameworkCore.Infrastructure
{
    //
    // 摘要:
    //     GBase 數據庫上下文選項構建器
    //     GBase Database Context Option Builder
    public class GBaseDbContextOptionsBuilder : RelationalDbContextOptionsBuilder<GBaseDbContextOptionsBuilder, GBaseOptionsExtension>
    {
        /// <summary>
        /// Wraps the context's options builder; each method below records its setting there, so the
        /// chained instance and the original builder share one configuration.
        /// </summary>
        public GBaseDbContextOptionsBuilder(DbContextOptionsBuilder optionsBuilder)
            : base(optionsBuilder)
        {
        }

        //
        // 摘要:
        //     啟用 GBase 的重試策略。
        //
        // 返回:
        //     The option builder so that further configuration can be chained.
        public virtual GBaseDbContextOptionsBuilder EnableRetryOnFailure()
        {
            // The factory runs later, once for each context that needs a strategy, not at this
            // call. The retry defaults come from the GBaseRetryingExecutionStrategy constructor.
            // Each call replaces the factory, so the last EnableRetryOnFailure overload called
            // wins.
            return ExecutionStrategy((ExecutionStrategyDependencies c) => new GBaseRetryingExecutionStrategy(c));
        }

        //
        // 摘要:
        //     啟用 GBase 的重試策略。
        //
        // 參數:
        //   maxRetryCount:
        //     The maximum number of retry attempts.
        //
        // 返回:
        //     The option builder so that further configuration can be chained.
        public virtual GBaseDbContextOptionsBuilder EnableRetryOnFailure(int maxRetryCount)
        {
            // The lambda captures maxRetryCount, so every strategy created later gets the value
            // passed here.
            return ExecutionStrategy((ExecutionStrategyDependencies c) => new GBaseRetryingExecutionStrategy(c, maxRetryCount));
        }

        //
        // 摘要:
        //     Configures the context to use row-number for paging (instead of offset-fetch).
        //
        // 參數:
        //   useRowNumberForPaging:
        //     A bool value that indicates if row-number for paging is used.
        //
        // 返回:
        //     The option builder so that further configuration can be chained.
        [Obsolete("Row-number paging is no longer supported. See https://aka.ms/AA6h122 for more information.")]
        public virtual GBaseDbContextOptionsBuilder UseRowNumberForPaging(bool useRowNumberForPaging = true)
        {
            // The flag is still stored on a cloned extension even though the method is marked
            // obsolete. It feeds RowNumberPaging, the debug info and the service provider hash.
            return WithOption((GBaseOptionsExtension e) => e.WithRowNumberPaging(useRowNumberForPaging));
        }

        //
        // 摘要:
        //     啟用 GBase 的重試策略。
        //
        // 參數:
        //   maxRetryCount:
        //     Maximum number of retry attempts.
        //
        //   maxRetryDelay:
        //     Maximum delay between retries.
        //
        //   errorNumbersToAdd:
        //     Additional SQL error numbers that should be considered transient.
        //
        // 返回:
        //     The option builder so that further configuration can be chained.
        public virtual GBaseDbContextOptionsBuilder EnableRetryOnFailure(int maxRetryCount, TimeSpan maxRetryDelay, ICollection<int> errorNumbersToAdd)
        {
            // The lambda captures the collection instance as passed; nothing here copies it.
            return ExecutionStrategy((ExecutionStrategyDependencies c) => new GBaseRetryingExecutionStrategy(c, maxRetryCount, maxRetryDelay, errorNumbersToAdd));
        }
    }
}
