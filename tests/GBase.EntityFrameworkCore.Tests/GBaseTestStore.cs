using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

// The tests share one database, whose catalog the scaffolding test reads whole.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace GBase.EntityFrameworkCore.Tests
{
    /// <summary>
    /// The stand-in server's test database (started by stubs/start-server.sh), and plain SQL on it.
    /// </summary>
    public static class GBaseTestStore
    {
        public const string ConnectionString = "Host=127.0.0.1;Service=9088;Server=gbase01;Database=testdb;UID=gbasedbt;Pwd=<password>";

        public static void Execute(params string[] statements)
        {
            using var connection = new GbsConnection(ConnectionString);
            connection.Open();
            foreach (var sql in statements)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public static void Recreate(string table, string columns)
            => Execute($"DROP TABLE IF EXISTS {table} CASCADE", $"CREATE TABLE {table} ({columns})");
    }

    /// <summary>
    /// A context as users write one: entities configured in OnModelCreating, UseGBase in OnConfiguring.
    /// </summary>
    public class TestContext : DbContext
    {
        private readonly Action<DbContextOptionsBuilder> _configure;
        private readonly Action<ModelBuilder> _model;

        public TestContext(Action<ModelBuilder> model, Action<DbContextOptionsBuilder> configure = null)
        {
            _model = model;
            _configure = configure ?? (o => o.UseGBase(GBaseTestStore.ConnectionString));
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
            => _configure(optionsBuilder.ReplaceService<IModelCacheKeyFactory, ModelPerBuilder>());

        /// <summary>
        /// Columns take the lower-case names that unquoted GBase DDL gives them.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            _model(modelBuilder);
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()))
            {
                property.SetColumnName(property.Name.ToLowerInvariant());
            }
        }

        private class ModelPerBuilder : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime) => (((TestContext)context)._model, designTime);
        }
    }
}
