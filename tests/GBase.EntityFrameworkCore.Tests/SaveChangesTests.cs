/*
 * Checks what SaveChanges writes to save_customers, save_orders and save_tags, which the
 * constructor recreates before every test, since xUnit builds a new instance for each test. Most
 * tests save through RowsOfLastStatement, which then asks the server how many rows its last
 * statement touched, so that a test can tell batched multi-row inserts from single ones. The final
 * contents are read back in a fresh context.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.GBase.Internal;
using Xunit;

namespace GBase.EntityFrameworkCore.Tests
{
    public class SaveChangesTests
    {
        public class Customer
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public List<Order> Orders { get; set; } = new();
        }

        public class Order
        {
            public int Id { get; set; }
            public int CustomerId { get; set; }
            public string Note { get; set; }
        }

        public class Tag
        {
            public int Code { get; set; }
            public string Label { get; set; }
        }

        private static void Model(ModelBuilder b)
        {
            b.Entity<Customer>().ToTable("save_customers");
            b.Entity<Order>().ToTable("save_orders");
            // Code is the key and is never generated, so tags go in with the codes given, unlike
            // the serial ids.
            b.Entity<Tag>().ToTable("save_tags").HasKey(t => t.Code);
            b.Entity<Tag>().Property(t => t.Code).ValueGeneratedNever();
        }

        private static TestContext Context() => new(Model);

        public SaveChangesTests()
        {
            GBaseTestStore.Execute("DROP TABLE IF EXISTS save_orders", "DROP TABLE IF EXISTS save_customers");
            GBaseTestStore.Recreate("save_customers", "id serial PRIMARY KEY, name varchar(40) NOT NULL");
            GBaseTestStore.Recreate("save_orders", "id serial PRIMARY KEY, customerid integer REFERENCES save_customers (id) ON DELETE CASCADE, note lvarchar(200)");
            GBaseTestStore.Recreate("save_tags", "code integer PRIMARY KEY, label varchar(20)");
        }

        [Fact]
        public void Inserts_updates_and_deletes_land_and_serial_keys_are_read_back()
        {
            using (var context = Context())
            {
                var ann = new Customer { Name = "Ann", Orders = { new Order { Note = "first" }, new Order { Note = "second" }, new Order { Note = "third" } } };
                var bob = new Customer { Name = "Bob" };
                context.AddRange(ann, bob);
                context.SaveChanges();
                // Bob's id follows Ann's because both are inserted in order into a fresh serial
                // column; the orders' CustomerId shows that Ann's key was read back.
                Assert.True(ann.Id > 0 && bob.Id == ann.Id + 1);
                Assert.All(ann.Orders, o => Assert.Equal(ann.Id, o.CustomerId));
                Assert.NotEqual(ann.Orders[0].Id, ann.Orders[1].Id);

                bob.Name = "Robert";
                context.Remove(ann.Orders[0]);
                context.SaveChanges();
            }

            using (var context = Context())
            {
                Assert.Equal(new[] { "Ann", "Robert" }, context.Set<Customer>().OrderBy(c => c.Id).Select(c => c.Name).ToArray());
                Assert.Equal(new[] { "second", "third" }, context.Set<Order>().OrderBy(o => o.Id).Select(o => o.Note).ToArray());

                // Ann still has two orders: the database's ON DELETE CASCADE removes them with her.
                context.Remove(context.Set<Customer>().Single(c => c.Name == "Ann"));
                context.SaveChanges();
            }

            using (var context = Context())
            {
                Assert.Equal(new[] { "Robert" }, context.Set<Customer>().Select(c => c.Name).ToArray());
                Assert.Empty(context.Set<Order>());
            }
        }

        /// <summary>
        /// Saves on an open connection and returns the rows that its last statement touched.
        /// </summary>
        private static long RowsOfLastStatement(int? maxBatchSize, Action<DbContext> change)
        {
            // The connection is opened before the context gets it, so EF leaves it open after
            // SaveChanges, and the DBINFO query runs in the same session, where sqlca still
            // describes the save's last statement.
            using var connection = new GBS.Data.GBasedbt.GbsConnection(GBaseTestStore.ConnectionString);
            connection.Open();
            using (var context = new TestContext(Model, o => o.UseGBase(connection, g => { if (maxBatchSize != null) g.MaxBatchSize(maxBatchSize.Value); })))
            {
                change(context);
                context.SaveChanges();
            }
            using var command = connection.CreateCommand();
            // DBINFO('sqlca.sqlerrd2') gives the row count of the session's last statement; the
            // systables row with tabid 1 makes this a one-row query.
            command.CommandText = "SELECT DBINFO('sqlca.sqlerrd2') FROM systables WHERE tabid = 1";
            return Convert.ToInt64(command.ExecuteScalar());
        }

        [Fact]
        public void Same_shaped_inserts_share_one_statement_and_other_commands_flush_them()
        {
            GBaseTestStore.Execute("INSERT INTO save_tags VALUES (1, 'old')");
            // Codes 2, 3 and 4 join the existing 1; a last statement of three rows means all three
            // went in one insert.
            Assert.Equal(3, RowsOfLastStatement(null, c => c.AddRange(Enumerable.Range(2, 3).Select(i => new Tag { Code = i, Label = "n" }))));
            RowsOfLastStatement(null, c =>
            {
                c.AddRange(new Tag { Code = 5, Label = "b" }, new Tag { Code = 6, Label = "c" });
                // Attaching with "old" and then setting "new" marks Label modified, so an UPDATE
                // lands between the inserts.
                c.Attach(new Tag { Code = 1, Label = "old" }).Entity.Label = "new";
                c.Add(new Tag { Code = 7, Label = "d" });
            });

            using var check = Context();
            // By code: 1 updated, 2 to 4 from the first save, and 5, 6 and 7 each inserted once.
            Assert.Equal(new[] { "new", "n", "n", "n", "b", "c", "d" }, check.Set<Tag>().OrderBy(t => t.Code).Select(t => t.Label).ToArray());
        }

        [Fact]
        public void Inserts_that_a_flush_takes_past_the_parameter_limit_still_land_once()
        {
            // On the fresh serial column Ann gets id 1, which the orders' CustomerId of 1 refers
            // to.
            GBaseTestStore.Execute("INSERT INTO save_customers (name) VALUES ('Ann')");
            // 700 orders of three parameters each: the tag after them flushes 2100 parameters.
            var orders = Enumerable.Range(1001, 700).Select(i => new Order { Id = i, CustomerId = 1, Note = "n" });
            RowsOfLastStatement(1000, c => c.AddRange(orders.Append<object>(new Customer { Name = "Bob" }).Append(new Tag { Code = 1, Label = "one" })));
            using var check = Context();
            // Ann and Bob, each of the 700 orders and the tag, each counted exactly once.
            Assert.Equal((2, 700, 1), (check.Set<Customer>().Count(), check.Set<Order>().Count(), check.Set<Tag>().Count()));
        }

        [Fact]
        public void Changing_or_deleting_a_row_that_is_gone_is_a_concurrency_failure()
        {
            GBaseTestStore.Execute("INSERT INTO save_tags VALUES (7, 'seven')");
            using (var context = Context())
            {
                // No tag 8 exists, so the update touches no row where EF expects one and
                // SaveChanges throws DbUpdateConcurrencyException; deleting 9 below fails the same
                // way.
                context.Attach(new Tag { Code = 8, Label = "x" }).Entity.Label = "y";
                Assert.Throws<DbUpdateConcurrencyException>(() => context.SaveChanges());
            }

            using (var context = Context())
            {
                context.Remove(new Tag { Code = 9 });
                Assert.Throws<DbUpdateConcurrencyException>(() => context.SaveChanges());
            }
        }

        [Fact]
        public async Task SaveChangesAsync_reads_serial_keys_back_and_reports_a_GBase_error_as_SaveChangesFailed()
        {
            // Code 5 exists already, so adding it again later breaks the primary key.
            GBaseTestStore.Execute("INSERT INTO save_tags VALUES (5, 'five')");
            using var context = Context();
            var ann = new Customer { Name = "Ann" };
            var bob = new Customer { Name = "Bob" };
            context.AddRange(ann, bob, new Tag { Code = 6, Label = "six" });
            await context.SaveChangesAsync();
            Assert.True(ann.Id > 0 && bob.Id == ann.Id + 1);

            context.Add(new Tag { Code = 5, Label = "again" });
            var error = await Assert.ThrowsAsync<DbUpdateException>(() => context.SaveChangesAsync());
            // The failure comes back as DbUpdateException carrying the provider's
            // SaveChangesFailed message.
            Assert.Equal(GBaseStrings.SaveChangesFailed, error.Message);
        }

        [Fact]
        public void More_commands_than_the_capped_batch_size_split_into_batches_that_all_land()
        {
            // 1001 inserts are asked for with a batch size of 5000; a last statement of one row is
            // what a cap that divides 1000, such as 1000 itself, gives: full batches, then a
            // single insert.
            Assert.Equal(1, RowsOfLastStatement(5000, c => c.AddRange(Enumerable.Range(100, 1001).Select(i => new Tag { Code = i, Label = "t" + i }))));
            using var check = Context();
            Assert.Equal(1001, check.Set<Tag>().Count(t => t.Code >= 100));
        }
    }
}
