// Stand-in for the GBase 8s driver's exception: wraps Npgsql's errors, keeps its transient flag and
// gives the GBase error number for the few errors that the project meets.
using System;
using System.Data.Common;
using Npgsql;

namespace GBS.Data.GBasedbt
{
    public class GbsException : DbException
    {
        private readonly bool _isTransient;

        public GbsException(NpgsqlException inner)
            : base(inner.Message, inner)
        {
            _isTransient = inner.IsTransient;
            HResult = (inner as PostgresException)?.SqlState switch
            {
                "42P01" => -206,
                "42703" => -217,
                "23505" => -268,
                "23503" => -691,
                null => -908,
                _ => -1,
            };
        }

        public override bool IsTransient => _isTransient;

        internal static T Wrap<T>(Func<T> action)
        {
            try
            {
                return action();
            }
            catch (NpgsqlException e)
            {
                throw new GbsException(e);
            }
        }
    }
}
