/*
 * Defines the Entity Framework Core model that the repositories query. It sets up one set per
 * entity and their keys. It links users, addresses and orders, makes the order number unique and
 * adds a database sequence for order numbers. A convention sends every DateTime to and from the
 * database as UTC. The order repository reads that sequence through OrderNumberSequence.
 */
using DorveLia_Models.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace DorveLia_DataAccess.Data;

public class ApplicationDbContext : DbContext
{
    /// <summary>
    /// Both the model and the raw nextval query in OrderRepository take this name, so the two stay
    /// in step.
    /// </summary>
    public const string OrderNumberSequence = "OrderNumbers";

    public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
    {
    }

    public DbSet<User> Users => Set<User>();
    public DbSet<ShippingAddress> ShippingAddresses => Set<ShippingAddress>();
    public DbSet<Order> Orders => Set<Order>();
    public DbSet<PaymentTransaction> PaymentTransactions => Set<PaymentTransaction>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Cart> Carts => Set<Cart>();
    public DbSet<TmInventory> TmInventories => Set<TmInventory>();
    public DbSet<NewsArticle> NewsArticles => Set<NewsArticle>();
    public DbSet<CfaMaster> CfaMasters => Set<CfaMaster>();
    public DbSet<DmlCmlUser> DmlCmlUsers => Set<DmlCmlUser>();
    public DbSet<ErrorLog> ErrorLogs => Set<ErrorLog>();
    public DbSet<State> States => Set<State>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.HasSequence<long>(OrderNumberSequence);

        modelBuilder.Entity<User>(e =>
        {
            e.HasKey(u => u.UserId);
            // Restrict makes deleting a sales executive fail while users still point to them as
            // their creator.
            e.HasOne(u => u.CreatedBySalesExecutive).WithMany()
                .HasForeignKey(u => u.CreatedBySalesExecutiveId).OnDelete(DeleteBehavior.Restrict);
            e.HasMany(u => u.ShippingAddresses).WithOne(a => a.User).HasForeignKey(a => a.UserId);
        });
        modelBuilder.Entity<ShippingAddress>().HasKey(a => a.AddressId);
        modelBuilder.Entity<Order>(e =>
        {
            e.HasKey(o => o.OrderId);
            // Saving a second order with an order number that already exists fails on this index.
            e.HasIndex(o => o.OrderNumber).IsUnique();
            e.HasOne(o => o.User).WithMany().HasForeignKey(o => o.UserId);
            e.HasOne(o => o.ShippingAddress).WithMany().HasForeignKey(o => o.ShippingAddressId);
        });
        modelBuilder.Entity<PaymentTransaction>().HasKey(t => t.TransactionId);
        modelBuilder.Entity<Product>().HasKey(p => p.ProductId);
        modelBuilder.Entity<Cart>().HasKey(c => c.CartId);
        modelBuilder.Entity<NewsArticle>().HasKey(a => a.ArticleId);
        modelBuilder.Entity<CfaMaster>().HasKey(c => c.CfaId);
        modelBuilder.Entity<State>().HasKey(s => s.StateId);
    }

    // timestamp with time zone holds UTC only: a DateTime of unspecified kind is taken as UTC.
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        configurationBuilder.Properties<DateTime>().HaveConversion<UtcDateTimeConverter>();
        configurationBuilder.Properties<DateTime?>().HaveConversion<UtcDateTimeConverter>();
    }

    /// <summary>
    /// When writing, an Unspecified value keeps its clock time and is only marked UTC, and any
    /// other value is turned into UTC. When reading, every value comes back marked UTC. At UTC+5:30
    /// a Local 10:00 is stored as 04:30, and an Unspecified 10:00 is stored as 10:00.
    /// </summary>
    private class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
    {
        public UtcDateTimeConverter() : base(
            v => v.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(v, DateTimeKind.Utc) : v.ToUniversalTime(),
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc))
        {
        }
    }
}
