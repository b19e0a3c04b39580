/*
 * Checks that UseGBase options, given as a connection string or as a GbsConnection, reach a
 * working context, and how the retry strategy treats failures. Each test builds a TestContext over
 * configure_items, which the static constructor recreates once for the class. Small interceptors
 * count failed opens or failed commands so that the number of attempts can be asserted exactly.
 * Connection failures come from a connection string whose Service is 9, and missing-table errors
 * come from mapping Item onto no_such_table.
 */
using System.Data.Common;
using GBase.EntityFrameworkCore.Extensions;
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace GBase.EntityFrameworkCore.Tests
{
    public class ConfigureAndRetryTests
    {
        public class Item
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        private static void Model(ModelBuilder b) => b.Entity<Item>().ToTable("configure_items");

        static ConfigureAndRetryTests() => GBaseTestStore.Recreate("configure_items", "id serial PRIMARY KEY, name varchar(20)");

        [Fact]
        public void UseGBase_with_a_connection_string_or_a_connection_runs_queries()
        {
            // MaxBatchSize(5) only has to be accepted here; the count over the name "none" is zero
            // on the freshly created table.
            using (var context = new TestContext(Model, o => o.UseGBase(GBaseTestStore.ConnectionString, g => g.MaxBatchSize(5))))
            {
                Assert.True(context.Database.IsGBase());
                Assert.Equal(0, context.Set<Item>().Count(i => i.Name == "none"));
            }

            using var connection = new GbsConnection(GBaseTestStore.ConnectionString);
            using (var context = new TestContext(Model, o => o.UseGBase(connection)))
            {
                Assert.Empty(context.Set<Item>().Where(i => i.Id < 0).ToList());
            }

#pragma warning disable CS0618
            using (var context = new TestContext(Model, o => o.UseGBase(GBaseTestStore.ConnectionString, g => g.UseRowNumberForPaging())))
#pragma warning restore CS0618
            {
                Assert.True(context.GetService<IDbContextOptions>()
                    .FindExtension<GBase.EntityFrameworkCore.Infrastructure.Internal.GBaseOptionsExtension>()!.RowNumberPaging);
            }
        }

        [Fact]
        public void A_batch_size_of_zero_makes_saving_fail()
        {
            using var context = new TestContext(Model, o => o.UseGBase(GBaseTestStore.ConnectionString, g => g.MaxBatchSize(0)));
            // A batch size of zero is accepted when the options are built; the failure, whose
            // message must name MaxBatchSize, only comes from SaveChanges.
            Assert.Contains("MaxBatchSize", Assert.ThrowsAny<Exception>(() => { context.Add(new Item { Name = "x" }); context.SaveChanges(); }).Message);
        }

        private class OpenCounter : DbConnectionInterceptor
        {
            public int Failures;

            public override void ConnectionFailed(DbConnection connection, ConnectionErrorEventData eventData) => Failures++;
        }

        private class CommandCounter : DbCommandInterceptor
        {
            public int Failures;

            public override void CommandFailed(DbCommand command, CommandErrorEventData eventData) => Failures++;
        }

        [Fact]
        public void Transient_errors_are_retried_up_to_the_limit_and_other_errors_never()
        {
            const string unreachable = "Host=127.0.0.1;Service=9;Database=testdb;UID=gbasedbt;Pwd=<password>";
            var opens = new OpenCounter();
            // Three retries after the first attempt make four failed opens, and then the execution
            // strategy gives up with RetryLimitExceededException; null adds no error numbers.
            using (var context = new TestContext(Model, o => o.UseGBase(unreachable, g => g.EnableRetryOnFailure(3, TimeSpan.FromMilliseconds(50), null)).AddInterceptors(opens)))
            {
                Assert.Throws<RetryLimitExceededException>(() => context.Set<Item>().ToList());
            }
            Assert.Equal(4, opens.Failures);

            opens = new OpenCounter();
            // Without EnableRetryOnFailure the first failure surfaces as GbsException and no
            // second open is made.
            using (var context = new TestContext(Model, o => o.UseGBase(unreachable).AddInterceptors(opens)))
            {
                Assert.Throws<GbsException>(() => context.Set<Item>().ToList());
            }
            Assert.Equal(1, opens.Failures);

            var commands = new CommandCounter();
            // Retries are on, but -206, the missing-table number, is not treated as transient, so
            // the command fails once.
            using (var context = new TestContext(b => b.Entity<Item>().ToTable("no_such_table"), o => o.UseGBase(GBaseTestStore.ConnectionString, g => g.EnableRetryOnFailure(3, TimeSpan.FromMilliseconds(50), null)).AddInterceptors(commands)))
            {
                Assert.Equal(-206, Assert.Throws<GbsException>(() => context.Set<Item>().ToList()).ErrorCode);
            }
            Assert.Equal(1, commands.Failures);
        }

        [Fact]
        public void Error_numbers_added_to_the_retry_strategy_are_retried()
        {
            var commands = new CommandCounter();
            // Listing -206 makes it retryable: two retries after the first try give three failed
            // commands.
            using var context = new TestContext(b => b.Entity<Item>().ToTable("no_such_table"), o => o.UseGBase(GBaseTestStore.ConnectionString, g => g.EnableRetryOnFailure(2, TimeSpan.FromMilliseconds(10), new[] { -206 })).AddInterceptors(commands));
            Assert.Throws<RetryLimitExceededException>(() => context.Set<Item>().ToList());
            Assert.Equal(3, commands.Failures);
        }
    }
}
