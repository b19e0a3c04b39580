/*
 * Decides which GBase failures an execution strategy retries: a GbsException whose ErrorCode is in
 * the caller's extra list, or any exception that GBaseTransientExceptionDetector accepts. The two
 * shorter constructors fall back to the base class's default retry count and delay, and add no
 * extra codes.
 */
using System;
using System.Collections.Generic;
using GBase.EntityFrameworkCore.Storage.Internal;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore.Storage;

namespace GBase.EntityFrameworkCore.Internal
{
    /// <summary>
    /// An execution strategy that retries transient GBase errors, and the errors whose numbers are
    /// added, until the retry limit.
    /// </summary>
    public class GBaseRetryingExecutionStrategy : ExecutionStrategy
    {
        private readonly ICollection<int> _additionalErrorNumbers;

        public GBaseRetryingExecutionStrategy(ExecutionStrategyDependencies dependencies)
            : this(dependencies, DefaultMaxRetryCount)
        {
        }

        public GBaseRetryingExecutionStrategy(ExecutionStrategyDependencies dependencies, int maxRetryCount)
            : this(dependencies, maxRetryCount, DefaultMaxDelay, errorNumbersToAdd: null)
        {
        }

        public GBaseRetryingExecutionStrategy(
            ExecutionStrategyDependencies dependencies,
            int maxRetryCount,
            TimeSpan maxRetryDelay,
            ICollection<int> errorNumbersToAdd)
            : base(dependencies, maxRetryCount, maxRetryDelay)
        {
            _additionalErrorNumbers = errorNumbersToAdd;
        }

        /// <summary>
        /// The extra list is checked first and only for GbsException. With a null list or any other
        /// exception type, the detector alone decides. Example: with errorNumbersToAdd {n}, a
        /// GbsException with ErrorCode n is retried even if the detector would refuse it.
        /// </summary>
        protected override bool ShouldRetryOn(Exception exception)
            => (_additionalErrorNumbers != null
                && exception is GbsException gbsException
                && _additionalErrorNumbers.Contains(gbsException.ErrorCode))
               || GBaseTransientExceptionDetector.ShouldRetryOn(exception);
    }
}
