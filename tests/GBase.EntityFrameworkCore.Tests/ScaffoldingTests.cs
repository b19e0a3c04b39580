/*
 * Exercises the provider's design-time services as dotnet ef would. The database model factory
 * reads tables created with GBase DDL into a DatabaseModel of columns, keys, indexes and foreign
 * keys, and the scaffolder turns such a model into context and entity code. DesignTimeServices
 * builds a new service provider on each call from the provider assembly's name.
 */
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Design.Internal;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Scaffolding;
using Microsoft.EntityFrameworkCore.Scaffolding.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace GBase.EntityFrameworkCore.Tests
{
    public class ScaffoldingTests
    {
        /// <summary>
        /// The design-time services as dotnet ef builds them for the provider assembly's name.
        /// </summary>
        private static IServiceProvider DesignTimeServices()
        {
            var assembly = typeof(ScaffoldingTests).Assembly;
            // The test assembly stands in for both the startup and the target assembly, and no
            // arguments are passed.
            return new DesignTimeServicesBuilder(assembly, assembly, new OperationReporter(null), Array.Empty<string>())
                .CreateServiceCollection("GBase.EntityFrameworkCore")
                .BuildServiceProvider();
        }

        [Fact]
        public void Scaffolds_a_database_built_with_GBase_DDL()
        {
            // scaffold_orders goes first because it references scaffold_customers.
            GBaseTestStore.Execute("DROP TABLE IF EXISTS scaffold_orders", "DROP TABLE IF EXISTS scaffold_customers");
            GBaseTestStore.Execute(
                "CREATE TABLE scaffold_customers (id serial PRIMARY KEY, name varchar(50) NOT NULL, balance decimal(10, 2) DEFAULT 0.00, vip boolean, joined datetime year to second, email varchar(80) UNIQUE)",
                "CREATE TABLE scaffold_orders (id serial PRIMARY KEY, customer_id integer NOT NULL REFERENCES scaffold_customers (id) ON DELETE CASCADE, ordered date, note lvarchar(500))",
                "CREATE INDEX ix_scaffold_orders_ordered ON scaffold_orders (ordered)");
            var services = DesignTimeServices();

            // Tables are named both bare and schema-qualified, with gbasedbt as the schema filter;
            // both forms must select their table.
            var model = services.GetRequiredService<IDatabaseModelFactory>().Create(
                GBaseTestStore.ConnectionString, new DatabaseModelFactoryOptions(new[] { "scaffold_customers", "gbasedbt.scaffold_orders" }, new[] { "gbasedbt" }));
            var customers = model.Tables.Single(t => t.Name == "scaffold_customers");
            var orders = model.Tables.Single(t => t.Name == "scaffold_orders");
            Assert.Equal("gbasedbt", model.DefaultSchema);
            // Each entry is name, store type, nullability, value generation and default SQL: the
            // serial id comes back as a non-null integer generated on add, only balance has a
            // default, and empty fields leave trailing spaces.
            Assert.Equal(
                new[] { "id integer False OnAdd ", "name varchar(50) False  ", "balance decimal(10, 2) True  0.00", "vip boolean True  ", "joined datetime year to second True  ", "email varchar(80) True  " },
                customers.Columns.Select(c => $"{c.Name} {c.StoreType} {c.IsNullable} {c.ValueGenerated} {c.DefaultValueSql}"));
            Assert.Equal(new[] { "integer", "integer", "date", "lvarchar(500)" }, orders.Columns.Select(c => c.StoreType));
            Assert.Equal("id", Assert.Single(customers.PrimaryKey!.Columns).Name);
            // The UNIQUE email column is a unique constraint, and only the explicit index on
            // ordered counts as an index.
            Assert.Equal("email", Assert.Single(Assert.Single(customers.UniqueConstraints).Columns).Name);
            Assert.Equal("ordered", Assert.Single(Assert.Single(orders.Indexes).Columns).Name);
            var foreignKey = Assert.Single(orders.ForeignKeys);
            // PrincipalTable is compared with the customers table object itself.
            Assert.Equal((customers, "customer_id", "id", ReferentialAction.Cascade), (foreignKey.PrincipalTable, foreignKey.Columns.Single().Name, foreignKey.PrincipalColumns.Single().Name, foreignKey.OnDelete));
            // The orders that reference the customers are left out with their foreign key.
            var customersOnly = services.GetRequiredService<IDatabaseModelFactory>().Create(GBaseTestStore.ConnectionString, new DatabaseModelFactoryOptions(new[] { "scaffold_customers" }));
            Assert.Empty(Assert.Single(customersOnly.Tables).ForeignKeys);

            var code = services.GetRequiredService<IReverseEngineerScaffolder>().ScaffoldModel(
                GBaseTestStore.ConnectionString,
                new DatabaseModelFactoryOptions(new[] { "scaffold_customers", "scaffold_orders" }),
                new ModelReverseEngineerOptions(),
                new ModelCodeGenerationOptions { ContextName = "ShopContext", ModelNamespace = "Shop", ContextNamespace = "Shop", RootNamespace = "Shop", Language = "C#" });
            // The connection string is written verbatim into the generated UseGBase call.
            Assert.Contains($"optionsBuilder.UseGBase(\"{GBaseTestStore.ConnectionString}\")", code.ContextFile.Code);
            // Entity and file names come from the table names, scaffold_customers giving
            // ScaffoldCustomer.cs; sorting makes the file order irrelevant.
            Assert.Equal(new[] { "ScaffoldCustomer.cs", "ScaffoldOrder.cs" }, code.AdditionalFiles.Select(f => f.Path).Order());
            // The foreign key also gives the customer a collection of its orders.
            Assert.Contains(code.AdditionalFiles, f => f.Path == "ScaffoldCustomer.cs" && f.Code.Contains("ICollection<ScaffoldOrder> ScaffoldOrders"));
        }

        [Fact]
        public void A_malformed_table_name_fails_before_the_database_is_read()
        {
            var factory = DesignTimeServices().GetRequiredService<IDatabaseModelFactory>();
            // The connection string uses Service 9, where the retry tests expect opens to fail, so
            // getting the name error proves that the three-part "a.b.c" is rejected before any
            // connection is made.
            var error = Assert.Throws<InvalidOperationException>(() => factory.Create(
                "Host=127.0.0.1;Service=9;Database=testdb;UID=gbasedbt;Pwd=<password>", new DatabaseModelFactoryOptions(new[] { "a.b.c" })));
            Assert.Equal(Microsoft.EntityFrameworkCore.GBase.Internal.GBaseStrings.InvalidTableToIncludeInScaffolding("a.b.c"), error.Message);
        }
    }
}
