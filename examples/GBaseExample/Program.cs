/*
 * Runs two contexts in turn. The first drops and recreates both tables with raw SQL, inserts two
 * customers and their orders in one SaveChanges, and then renames one customer and deletes an
 * order in a second SaveChanges. The second context loads every customer with its orders and
 * prints them. ShopContext maps Customer and Order onto the tables the raw SQL created.
 */
using GBS.Data.GBasedbt;
using Microsoft.EntityFrameworkCore;

// A shop on GBase: creates its tables with GBase DDL, then adds, changes and removes rows through
// EF Core and prints what a query reads back.
var connectionString = new GbsConnectionStringBuilder
{
    Host = Environment.GetEnvironmentVariable("GBASE_HOST") ?? "127.0.0.1",
    Service = "9088",
    Server = "gbase01",
    Database = "testdb",
    UID = "gbasedbt",
    Pwd = "<password>",
}.ConnectionString;

using (var context = new ShopContext(connectionString))
{
    // The orders table references customers, so it is dropped first and created second.
    context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS example_orders");
    context.Database.ExecuteSqlRaw("DROP TABLE IF EXISTS example_customers");
    context.Database.ExecuteSqlRaw("CREATE TABLE example_customers (id serial PRIMARY KEY, name varchar(50) NOT NULL, joined datetime year to second)");
    context.Database.ExecuteSqlRaw("CREATE TABLE example_orders (id serial PRIMARY KEY, customer_id integer NOT NULL REFERENCES example_customers (id) ON DELETE CASCADE, total decimal(10, 2))");

    var ann = new Customer { Name = "Ann", Joined = new DateTime(2024, 1, 31, 9, 30, 0) };
    var bob = new Customer { Name = "Bob", Joined = new DateTime(2024, 2, 29, 18, 0, 0) };
    ann.Orders.Add(new Order { Total = 12.50m });
    ann.Orders.Add(new Order { Total = 99.99m });
    bob.Orders.Add(new Order { Total = 5m });
    // Adding the customers adds their orders too. SaveChanges inserts the customers, reads back
    // their serial ids, and uses those ids as customer_id for the three orders.
    context.AddRange(ann, bob);
    context.SaveChanges();

    // The tracked entities already carry their generated ids, so this SaveChanges sends one UPDATE
    // for the name and one DELETE for Ann's 12.50 order.
    bob.Name = "Robert";
    context.Remove(ann.Orders[0]);
    context.SaveChanges();
}

// A fresh context reads from the database, not from tracked objects. Ann should show only the
// 99.99 order and Bob should read back as Robert.
using (var context = new ShopContext(connectionString))
{
    foreach (var customer in context.Customers.Include(c => c.Orders).OrderBy(c => c.Id))
    {
        Console.WriteLine($"Customer {customer.Id}: {customer.Name}, joined {customer.Joined:yyyy-MM-dd HH:mm}, orders: "
            + string.Join(", ", customer.Orders.OrderBy(o => o.Id).Select(o => $"{o.Id} ({o.Total})")));
    }
}

public class Customer
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public DateTime Joined { get; set; }
    /// <summary>
    /// The collection starts empty and has no setter, so Orders.Add works on a new customer and
    /// Include fills the same list.
    /// </summary>
    public List<Order> Orders { get; } = new();
}

public class Order
{
    public int Id { get; set; }
    /// <summary>
    /// EF Core's naming convention takes this as the foreign key for Customer.Orders: the principal
    /// type name plus Id.
    /// </summary>
    public int CustomerId { get; set; }
    public decimal Total { get; set; }
}

public class ShopContext(string connectionString) : DbContext
{
    public DbSet<Customer> Customers => Set<Customer>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        => optionsBuilder.UseGBase(connectionString, gbase => gbase.MaxBatchSize(100));

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Customer>(e =>
        {
            e.ToTable("example_customers");
            e.Property(c => c.Id).HasColumnName("id");
            e.Property(c => c.Name).HasColumnName("name");
            e.Property(c => c.Joined).HasColumnName("joined");
        });
        modelBuilder.Entity<Order>(e =>
        {
            e.ToTable("example_orders");
            e.Property(o => o.Id).HasColumnName("id");
            e.Property(o => o.CustomerId).HasColumnName("customer_id");
            // decimal(10, 2) matches the column's DDL.
            e.Property(o => o.Total).HasColumnName("total").HasColumnType("decimal(10, 2)");
        });
    }
}
