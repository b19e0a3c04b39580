namespace GBase.EntityFrameworkCore.Utils
{
    internal static class Statics
    {
        /// <summary>
        /// TrueArrays[n] is an array of n true values, for the nullability propagation of an
        /// n-argument function.
        /// </summary>
        public static readonly bool[][] TrueArrays =
        {
            new bool[0],
            new[] { true },
            new[] { true, true },
            new[] { true, true, true },
        };
    }
}
