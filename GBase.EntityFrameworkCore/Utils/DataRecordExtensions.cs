using System.Data.Common;

namespace GBase.EntityFrameworkCore.Utils
{
    internal static class DataRecordExtensions
    {
        /// <summary>
        /// The named column's value, or the type's default where it is NULL.
        /// </summary>
        public static T GetValueOrDefault<T>(this DbDataReader reader, string name)
        {
            var ordinal = reader.GetOrdinal(name);
            return reader.IsDBNull(ordinal) ? default : reader.GetFieldValue<T>(ordinal);
        }

        public static T GetValueOrDefault<T>(this DbDataRecord record, string name)
        {
            var ordinal = record.GetOrdinal(name);
            return record.IsDBNull(ordinal) ? default : (T)record.GetValue(ordinal);
        }
    }
}
