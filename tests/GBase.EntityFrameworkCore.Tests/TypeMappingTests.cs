/*
 * Checks that the GBase provider maps CLR types to store types and back, driven by one table of
 * property and column-type pairs. The model callback and the test DDL both read that table, so the
 * table's columns and the EF configuration cannot drift apart. The first test writes one row
 * holding every type through one context and reads it back through another, comparing each
 * property. The second test checks the boolean literal text on a live connection, the string store
 * type chosen for a given size, and the type and size on text and clob parameters.
 */
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using Xunit;

namespace GBase.EntityFrameworkCore.Tests
{
    public class TypeMappingTests
    {
        public class AllTypes
        {
            public int Id { get; set; }
            public bool Flag { get; set; }
            public short Small { get; set; }
            public int Whole { get; set; }
            public long Big { get; set; }
            public long Big8 { get; set; }
            public float Single { get; set; }
            public float Real { get; set; }
            public double Double { get; set; }
            public decimal Amount { get; set; }
            public decimal Exact { get; set; }
            public decimal Money { get; set; }
            public string Fixed { get; set; }
            public string Varying { get; set; }
            public string NFixed { get; set; }
            public string NVarying { get; set; }
            public string Long { get; set; }
            public DateTime Day { get; set; }
            public DateTime YearToDay { get; set; }
            public DateTime Minute { get; set; }
            public DateTime Second { get; set; }
            public DateTime Fraction3 { get; set; }
            public DateTime Fraction5 { get; set; }
            public byte[] Bytes { get; set; }
            public byte[] Picture { get; set; }
            public string Text { get; set; }
            public string Document { get; set; }
            public Guid Guid { get; set; }
        }

        /// <summary>
        /// Id is left out on purpose: the DDL adds it as serial8 and the model maps it by
        /// convention.
        /// </summary>
        private static readonly (string Property, string StoreType)[] _columns =
        {
            ("Flag", "boolean"), ("Small", "smallint"), ("Whole", "integer"), ("Big", "bigint"), ("Big8", "int8"),
            ("Single", "smallfloat"), ("Real", "real"), ("Double", "float"), ("Amount", "decimal(12, 3)"), ("Exact", "numeric"),
            ("Money", "money"), ("Fixed", "char(5)"), ("Varying", "varchar(20)"), ("NFixed", "nchar(4)"), ("NVarying", "nvarchar(20)"),
            ("Long", "lvarchar(500)"), ("Day", "date"), ("YearToDay", "datetime year to day"), ("Minute", "datetime year to minute"),
            ("Second", "datetime year to second"), ("Fraction3", "datetime year to fraction(3)"), ("Fraction5", "datetime year to fraction(5)"),
            ("Bytes", "byte"), ("Picture", "blob"), ("Text", "text"), ("Document", "clob"), ("Guid", "guid"),
        };

        /// <summary>
        /// Passed to each TestContext, so every context in this class sees the same column types.
        /// </summary>
        private static void Model(ModelBuilder b)
        {
            var entity = b.Entity<AllTypes>().ToTable("mapping_all");
            foreach (var (property, storeType) in _columns)
            {
                entity.Property(property).HasColumnType(storeType);
            }
        }

        [Fact]
        public void Values_round_trip_through_every_store_type()
        {
            // Column names are the lowercased property names, e.g. "flag boolean, small smallint,
            // …", after "id serial8 PRIMARY KEY".
            GBaseTestStore.Recreate("mapping_all", "id serial8 PRIMARY KEY, " + string.Join(", ", _columns.Select(c => c.Property.ToLowerInvariant() + " " + c.StoreType)));
            // Leap-day time with zero seconds, so each datetime precision gets its own offset
            // below: Fraction5 adds 1234500 ticks, which is 0.12345 s and needs all five
            // fractional digits.
            var moment = new DateTime(2024, 2, 29, 13, 45, 0);
            var saved = new AllTypes
            {
                Flag = true, Small = -7, Whole = 123456, Big = 1L << 40, Big8 = -(1L << 41), Single = 1.5f, Real = -2.25f, Double = Math.PI,
                Amount = 123456789.125m, Exact = 42.5m, Money = 19.99m, Fixed = "abcde", Varying = "O'Neil", NFixed = "wxyz", NVarying = "文字",
                Long = new string('l', 400), Day = moment.Date, YearToDay = moment.Date, Minute = moment, Second = moment.AddSeconds(59),
                Fraction3 = moment.AddMilliseconds(123), Fraction5 = moment.AddTicks(1234500), Bytes = new byte[] { 0, 1, 255 },
                Picture = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray(), Text = new string('t', 5000), Document = "clob \n text", Guid = Guid.NewGuid(),
            };
            using (var context = new TestContext(Model))
            {
                context.Add(saved);
                context.SaveChanges();
            }

            // A fresh context makes the read come from the database rather than from the first
            // context's tracked entity.
            using (var context = new TestContext(Model))
            {
                // saved.Id is the key that SaveChanges filled in, and the Flag test puts a boolean
                // comparison into the generated SQL.
                var read = context.Set<AllTypes>().Single(a => a.Id == saved.Id && a.Flag == true);
                foreach (var property in typeof(AllTypes).GetProperties())
                {
                    Assert.Equal(property.GetValue(saved), property.GetValue(read));
                }
            }
        }

        [Fact]
        public void Bool_literals_are_casts_and_large_text_parameters_carry_their_type_and_length()
        {
            using var context = new TestContext(Model);
            var source = context.GetService<IRelationalTypeMappingSource>();
            var boolean = source.FindMapping(typeof(bool))!;
            // The literal is a cast of 't', not a bare true, and the query below checks that the
            // server accepts it as a predicate.
            Assert.Equal("CAST('t' AS BOOLEAN)", boolean.GenerateSqlLiteral(true));
            using var connection = new GbsConnection(GBaseTestStore.ConnectionString);
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT COUNT(*) FROM systables WHERE tabid = 1 AND " + boolean.GenerateSqlLiteral(true);
            // ExecuteScalar is compared as an object, so the count must come back as a long.
            Assert.Equal(1L, command.ExecuteScalar());

            // The same string mapping gives varchar for a small size and lvarchar once the size is
            // large enough, as at 300.
            Assert.Equal(("varchar(40)", "lvarchar(300)"), (source.FindMapping(typeof(string), null, size: 40)!.StoreType, source.FindMapping(typeof(string), null, size: 300)!.StoreType));

            foreach (var (storeType, expected) in new[] { ("text", GbsType.Text), ("clob", GbsType.Clob) })
            {
                var parameter = (GbsParameter)source.FindMapping(storeType)!.CreateParameter(command, "p", "abcdef");
                // The parameter keeps its text or clob type, and its size is the value's length, 6
                // for "abcdef".
                Assert.Equal((expected, 6), (parameter.GbsType, parameter.Size));
            }
        }
    }
}
