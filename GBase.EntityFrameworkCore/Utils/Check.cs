using System;
using System.Diagnostics.CodeAnalysis;

namespace GBase.EntityFrameworkCore.Utils
{
    /// <summary>
    /// Argument checks that throw the standard exceptions with the parameter's name.
    /// </summary>
    internal static class Check
    {
        public static T NotNull<T>([NotNull] T value, string parameterName)
            => value is null ? throw new ArgumentNullException(parameterName) : value;

        public static string NotEmpty(string value, string parameterName)
            => string.IsNullOrWhiteSpace(NotNull(value, parameterName))
                ? throw new ArgumentException($"The string argument '{parameterName}' cannot be empty.", parameterName)
                : value;
    }
}
