/*
 * Classifies exceptions for retry: a GbsException uses its IsTransient flag, otherwise only a
 * TimeoutException counts as transient.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using GBS.Data.GBasedbt;

namespace GBase.EntityFrameworkCore.Storage.Internal
{
    internal class GBaseTransientExceptionDetector
    {
        public static bool ShouldRetryOn([NotNull] Exception ex)
            => ex is GbsException exception
                ? exception.IsTransient
                : ex is TimeoutException;
    }
}
