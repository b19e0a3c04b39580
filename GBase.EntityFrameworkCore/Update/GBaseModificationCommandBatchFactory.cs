/*
 * Creates the batches that save changes, each with one maximum batch size. The size is read from
 * the GBase options extension, checked once in the constructor and reused for every batch that
 * Create returns.
 */
using System;
using System.Linq;
using GBase.EntityFrameworkCore.Infrastructure.Internal;
using GBase.EntityFrameworkCore.Utils;
using JetBrains.Annotations;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Update;

namespace GBase.EntityFrameworkCore.Update
{
    /// <summary>
    ///``IModificationCommandBatchFactory''的创建工厂
    /// 
    /// 主要用来配置BatchSize的大小，默认是42 最大可配置1000
    /// </summary>
    internal class GBaseModificationCommandBatchFactory : IModificationCommandBatchFactory
    {
        private const int DefaultMaxBatchSize = 42;
        private const int MaxMaxBatchSize = 1000;

        private readonly int _maxBatchSize;

        /// <summary>
        ///     Provider特殊服务（每DbContext实例）的依赖关系参数对象。
        /// </summary>
        protected virtual ModificationCommandBatchFactoryDependencies Dependencies { get; }

        /// <summary>
        ///     指定运行时配置的构造函数
        ///     <para>
        ///         注意：总是为每个DbContext实例创建服务的新实例
        ///          
        ///     </para>
        ///     <para>
        ///         注意：此对象依赖的服务（如IGBaseUpdateSqlGenerator）在初始化时注册为单例，
        ///         但它们实际上作用于每个上下文，因为AddDbContext将此对象注册为作用域
        ///     </para>
        /// </summary>
        /// <param name="dependencies"> 此服务依赖的服务参数 </param>
        public GBaseModificationCommandBatchFactory(
            [NotNull] ModificationCommandBatchFactoryDependencies dependencies,
            [NotNull] IDbContextOptions options)
        {
            Check.NotNull(dependencies, nameof(dependencies));
            Check.NotNull(options, nameof(options));

            Dependencies = dependencies;

            // Without the GBase extension or a configured value the default applies. A larger
            // value is capped, e.g. 1500 becomes 1000, while 0 or -5 pass through Math.Min
            // unchanged and fail the check below.
            var maxBatchSize = options.Extensions.OfType<GBaseOptionsExtension>().FirstOrDefault()?.MaxBatchSize;
            _maxBatchSize = Math.Min(maxBatchSize ?? DefaultMaxBatchSize, MaxMaxBatchSize);
            if (_maxBatchSize <= 0)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(GBaseOptionsExtension.MaxBatchSize),
                    RelationalStrings.InvalidMaxBatchSize(_maxBatchSize));
            }
        }

        /// <summary>
        ///     创建一个新的{ImodificationCommandBatch}
        /// </summary>
        public virtual ModificationCommandBatch Create()
            => new GBaseModificationCommandBatch(Dependencies, _maxBatchSize);
    }
}
