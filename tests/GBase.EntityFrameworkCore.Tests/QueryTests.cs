/*
 * Checks LINQ queries and the member and method translations they use against three seeded people
 * and two pets, comparing each server result with what .NET gives for the same values. The static
 * constructor builds and fills both tables once. One filters people by a single name and projects
 * that one row, so most assertions compare a list of expected values with a server-computed object
 * array.
 */
using GBase.EntityFrameworkCore.Extensions;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace GBase.EntityFrameworkCore.Tests
{
    public class QueryTests
    {
        public class Person
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public DateTime Born { get; set; }
            public double Score { get; set; }
            public decimal Amount { get; set; }
            public bool Active { get; set; }
            public List<Pet> Pets { get; set; }
        }

        public class Pet
        {
            public int Id { get; set; }
            public int PersonId { get; set; }
            public string Name { get; set; }
        }

        private static void Model(ModelBuilder b)
        {
            b.Entity<Person>().ToTable("query_people").Property(p => p.Born).HasColumnType("datetime year to second");
            b.Entity<Pet>().ToTable("query_pets");
        }

        static QueryTests()
        {
            GBaseTestStore.Execute("DROP TABLE IF EXISTS query_pets", "DROP TABLE IF EXISTS query_people");
            GBaseTestStore.Recreate("query_people", "id serial PRIMARY KEY, name varchar(30), born datetime year to second, score float, amount decimal(10, 2), active boolean");
            GBaseTestStore.Recreate("query_pets", "id serial PRIMARY KEY, personid integer REFERENCES query_people (id), name varchar(30)");
            // Seeds the assertions trace: Ann 2000-03-15 08:30:45, 2.75, 10.50, active, pets Rex
            // and Tom; "  Bob Smith " with two leading spaces and one trailing, -1.25, 3.00,
            // inactive; Cid 2024-02-29 12:00, 16, 7.25, active.
            GBaseTestStore.Execute(
                "INSERT INTO query_people (name, born, score, amount, active) VALUES ('Ann', '2000-03-15 08:30:45', 2.75, 10.50, 't')",
                "INSERT INTO query_people (name, born, score, amount, active) VALUES ('  Bob Smith ', '1999-12-31 23:59:59', -1.25, 3.00, 'f')",
                "INSERT INTO query_people (name, born, score, amount, active) VALUES ('Cid', '2024-02-29 12:00:00', 16, 7.25, 't')",
                "INSERT INTO query_pets (personid, name) SELECT id, 'Rex' FROM query_people WHERE name = 'Ann'",
                "INSERT INTO query_pets (personid, name) SELECT id, 'Tom' FROM query_people WHERE name = 'Ann'");
        }

        /// <summary>
        /// Each call opens its own context; Single throws unless exactly one person has that name.
        /// </summary>
        private static T One<T>(Func<IQueryable<Person>, IQueryable<T>> query, string name = "Ann")
        {
            using var context = new TestContext(Model);
            return query(context.Set<Person>().Where(p => p.Name == name)).Single();
        }

        [Fact]
        public void Filters_ordering_paging_aggregates_projections_and_includes_run()
        {
            using var context = new TestContext(Model);
            var people = context.Set<Person>();
            Assert.Equal(new[] { "Cid", "Ann" }, people.Where(p => p.Active).OrderByDescending(p => p.Born).Select(p => p.Name).ToArray());
            // Amounts ascend 3.00 Bob, 7.25 Cid, 10.50 Ann, so skipping one and taking two gives
            // Cid, then Ann.
            Assert.Equal(new[] { "Cid", "Ann" }, people.OrderBy(p => p.Amount).Skip(1).Take(2).Select(p => p.Name).ToArray());
            Assert.Equal(2, people.Count(p => p.Amount > 5m));
            Assert.True(people.Any(p => p.Score < 0));
            Assert.Equal("Cid", people.OrderByDescending(p => p.Score).First().Name);
            var ann = people.Include(p => p.Pets).Single(p => p.Name == "Ann");
            Assert.Equal(new[] { "Rex", "Tom" }, ann.Pets.Select(p => p.Name).OrderBy(n => n).ToArray());
            Assert.Equal(new { Name = "Cid", Pets = 0 }, people.Where(p => p.Name.StartsWith("C")).Select(p => new { p.Name, Pets = p.Pets.Count }).Single());
        }

        [Fact]
        public void String_members_and_methods_are_computed_by_the_server()
        {
            // Traced on "  Bob Smith " (12 characters): offsets are zero-based, so Substring(2, 3)
            // is "Bob", Substring(6) is "Smith " and IndexOf gives 6; Replace is case-sensitive,
            // so only the capital B becomes R; TrimStart and TrimEnd remove only their own side's
            // spaces.
            Assert.Equal(
                new object[] { 12, "  BOB SMITH ", "  bob smith ", "Bob Smith", "Bob Smith ", "  Bob Smith", "Bob", "Smith ", "  Rob Smith ", 6, true, true, true, false, false, "Bob Smith|Bob" },
                One(q => q.Select(p => new object[] {
                    p.Name.Length, p.Name.ToUpper(), p.Name.ToLower(), p.Name.Trim(), p.Name.TrimStart(), p.Name.TrimEnd(), p.Name.Substring(2, 3),
                    p.Name.Substring(6), p.Name.Replace("B", "R"), p.Name.IndexOf("Smith"), p.Name.Contains("b S"), p.Name.StartsWith("  B"),
                    p.Name.EndsWith("th "), string.IsNullOrEmpty(p.Name), string.IsNullOrWhiteSpace(p.Name),
                    p.Name.Trim() + "|" + p.Name.Substring(2, 3)}), "  Bob Smith "));
        }

        [Fact]
        public void DateTime_members_and_methods_are_computed_by_the_server()
        {
            // Ann's day of year is 31 + 29 (2000 is a leap year) + 15 = 75, and Date drops the
            // 08:30:45.
            Assert.Equal(
                new object[] { new DateTime(2000, 3, 15), 2000, 3, 15, 8, 30, 45, 75, DayOfWeek.Wednesday },
                One(q => q.Select(p => new object[] {p.Born.Date, p.Born.Year, p.Born.Month, p.Born.Day, p.Born.Hour, p.Born.Minute, p.Born.Second, p.Born.DayOfYear, p.Born.DayOfWeek})));
            var leap = new DateTime(2024, 2, 29, 12, 0, 0);
            // From Cid's 2024-02-29 12:00, .NET gives 2025-02-28 for AddYears(1), 2024-01-29 for
            // AddMonths(-1), 2024-03-02 00:00 for AddDays(1.5) and 2024-02-28 23:00 for
            // AddHours(-13), so the server must clamp the missing day and keep fractional days.
            Assert.Equal(
                new object[] { leap.AddYears(1), leap.AddMonths(-1), leap.AddDays(1.5), leap.AddHours(-13), leap.AddMinutes(90), leap.AddSeconds(30) },
                One(q => q.Select(p => new object[] {p.Born.AddYears(1), p.Born.AddMonths(-1), p.Born.AddDays(1.5), p.Born.AddHours(-13), p.Born.AddMinutes(90), p.Born.AddSeconds(30)}), "Cid"));
            var now = One(q => q.Select(p => new[] { DateTime.Now, DateTime.UtcNow, DateTime.Today }));
            Assert.InRange(now[0], DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            Assert.InRange(now[1], DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
            Assert.Equal(DateTime.Today, now[2]);
        }

        [Fact]
        public void Math_Convert_and_ToString_are_computed_by_the_server()
        {
            // For 2.75: Ceiling 3, Floor and Truncate 2, Round 3, one place 2.8, Pow 7.5625; Log
            // is natural.
            Assert.Equal(
                new object[] { 2.75, 3.0, 2.0, 2.0, 3.0, 2.8, 1, Math.Log(2.75), 2.75 * 2.75 },
                One(q => q.Select(p => new object[] {Math.Abs(p.Score), Math.Ceiling(p.Score), Math.Floor(p.Score), Math.Truncate(p.Score), Math.Round(p.Score), Math.Round(p.Score, 1), Math.Sign(p.Score), Math.Log(p.Score), Math.Pow(p.Score, 2)})));
            // Convert.ToInt32 rounds 2.75 up to 3, 10.50 keeps both places as text, and a bool
            // becomes "True".
            Assert.Equal(
                new object[] { 3, "10.50", 2.75m, true, "2.75", "True", "10.50" },
                One(q => q.Select(p => new object[] {Convert.ToInt32(p.Score), Convert.ToString(p.Amount), Convert.ToDecimal(p.Score), Convert.ToBoolean(p.Active), p.Score.ToString(), p.Active.ToString(), p.Amount.ToString()})));
        }

        [Fact]
        public void EF_Functions_DateDiff_Like_and_Match_are_computed_by_the_server()
        {
            var start = new DateTime(1999, 12, 31, 23, 59, 59);
            // Counts boundaries crossed, not whole units elapsed: from 1999-12-31 23:59:59 to
            // Ann's 2000-03-15 08:30:45 one year boundary and three month boundaries are crossed,
            // the days are 1 + 31 + 29 + 14 = 75, the hours fall 23 - 8 = 15 short of 75 × 24, the
            // minutes fall 59 - 30 = 29 short and the seconds 59 - 45 = 14 short; two seconds give
            // 2000000 microseconds.
            Assert.Equal(
                new object[] { 1, 3, 75, 75 * 24 - 15, (75 * 24 - 15) * 60 - 29, ((75 * 24 - 15) * 60 - 29) * 60 - 14, 2000000 },
                One(q => q.Select(p => new object[] {
                    EF.Functions.DateDiffYear(start, p.Born), EF.Functions.DateDiffMonth(start, p.Born), EF.Functions.DateDiffDay(start, p.Born),
                    EF.Functions.DateDiffHour(start, p.Born), EF.Functions.DateDiffMinute(start, p.Born), EF.Functions.DateDiffSecond(start, p.Born),
                    EF.Functions.DateDiffMicrosecond(p.Born.AddSeconds(-2), p.Born)})));

            using var context = new TestContext(Model);
            Assert.Equal(new[] { "Ann" }, context.Set<Person>().Where(p => GBaseDbFunctionsExtensions.Like(EF.Functions, p.Name, "A%")).Select(p => p.Name).ToArray());
            Assert.Equal(new[] { "Cid" }, context.Set<Person>().Where(p => GBaseDbFunctionsExtensions.Like(EF.Functions, p.Amount, "7.2!5", "!")).Select(p => p.Name).ToArray());
            Assert.Equal(new[] { "Ann", "Cid" }, context.Set<Person>().Where(p => EF.Functions.Match(new[] { p.Name, p.Name }, "cid ann", GBaseMatchSearchMode.NaturalLanguage)).OrderBy(p => p.Name).Select(p => p.Name).ToArray());
            // In Boolean mode "+smith" must appear and "-ann" must not, leaving only Bob.
            Assert.Equal(new[] { "  Bob Smith " }, context.Set<Person>().Where(p => EF.Functions.Match(new[] { p.Name }, "+smith -ann", GBaseMatchSearchMode.Boolean)).Select(p => p.Name).ToArray());
        }
    }
}
