/*
 * Holds the annotation keys under which GBase-specific metadata is stored on the model. Each key
 * is built from the shared prefix plus a feature name, which keeps these annotations apart from
 * those of other providers.
 */
namespace GBase.EntityFrameworkCore.Metadata.Internal
{
    internal static class GBaseAnnotationNames
    {
        public const string Prefix = "GBase:";
        /// <summary>
        /// For example, this key evaluates to "GBase:ValueGenerationStrategy".
        /// </summary>
        public const string ValueGenerationStrategy = Prefix + "ValueGenerationStrategy";
        public const string LegacyValueGeneratedOnAddOrUpdate = Prefix + "ValueGeneratedOnAddOrUpdate";
        public const string LegacyValueGeneratedOnAdd = Prefix + "ValueGeneratedOnAdd";
        public const string FullTextParser = Prefix + "FullTextParser";
        public const string FullTextIndex = Prefix + "FullTextIndex";
        public const string SpatialIndex = Prefix + "SpatialIndex";
        public const string DefaultValueSql = Prefix + "DefaultValueSql";
        public const string Charset = Prefix + "Charset";
        public const string Collation = Prefix + "Collation";
        public const string IndexPrefixLength = Prefix + "IndexPrefixLength";
        public const string StoreOptions = Prefix + "StoreOptions";
        public const string MemoryOptimized = Prefix + "MemoryOptimized";
        public const string Clustered = Prefix + "Clustered";
    }
}
