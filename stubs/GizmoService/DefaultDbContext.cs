// Stand-in for the host's database context (Gizmo.DAL.Contexts), on EF Core SQLite.
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.DAL.Contexts
{
    public interface IGizmoDbContextProviderConcrete
    {
        DefaultDbContext GetDbContext();

        DefaultDbContext GetDbNonProxyContext();
    }

    /// <summary>Hands out a new context over one SQLite database on every call.</summary>
    public sealed class GizmoDbContextProvider(string connectionString) : IGizmoDbContextProviderConcrete
    {
        public DefaultDbContext GetDbContext() => GetDbNonProxyContext();

        public DefaultDbContext GetDbNonProxyContext()
            => new(new DbContextOptionsBuilder<DefaultDbContext>().UseSqlite(connectionString).Options);
    }

    public class DefaultDbContext(DbContextOptions<DefaultDbContext> options) : DbContext(options)
    {
        public DbSet<Branch> Branches => Set<Branch>();
        public DbSet<Host> Hosts => Set<Host>();
        public DbSet<HostComputer> HostComputers => Set<HostComputer>();
        public DbSet<HostGroup> HostGroups => Set<HostGroup>();
        public DbSet<User> Users => Set<User>();
        public DbSet<UserMember> UsersMember => Set<UserMember>();
        public DbSet<UserGuest> UsersGuest => Set<UserGuest>();
        public DbSet<UserGroup> UserGroups => Set<UserGroup>();
        public DbSet<UserSession> Sessions => Set<UserSession>();
        public DbSet<Reservation> Reservations => Set<Reservation>();
        public DbSet<ReservationHost> ReservationHosts => Set<ReservationHost>();
        public DbSet<App> Applications => Set<App>();
        public DbSet<AppExe> ApplicationExecutables => Set<AppExe>();
        public DbSet<ProductBase> Products => Set<ProductBase>();

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Host>();
            modelBuilder.Entity<HostComputer>();
            modelBuilder.Entity<User>();
            modelBuilder.Entity<UserMember>();
            modelBuilder.Entity<UserGuest>();
            modelBuilder.Entity<Register>();
            modelBuilder.Entity<Shift>();
            modelBuilder.Entity<DiscountGroup>();
            modelBuilder.Entity<ProductBase>().HasOne(p => p.Period).WithOne(p => p.Product).HasForeignKey<ProductPeriod>("ProductId");
            modelBuilder.Entity<ProductBase>().HasMany(p => p.Branches).WithOne().HasForeignKey(b => b.ProductId);
            modelBuilder.Entity<ProductBase>().HasMany(p => p.DisallowedUserGroups).WithOne().HasForeignKey(g => g.ProductId);
            modelBuilder.Entity<ProductBase>().HasMany(p => p.HiddenHostGroups).WithOne().HasForeignKey(h => h.ProductId);
            modelBuilder.Entity<Product>();
            modelBuilder.Entity<ProductTime>();
            modelBuilder.Entity<ProductBundle>();
            modelBuilder.Entity<ProductOrder>();
            modelBuilder.Entity<ProductOL>();
            modelBuilder.Entity<ProductOLTimeFixed>();
            modelBuilder.Entity<ProductOLTime>();
            modelBuilder.Entity<ProductOLProduct>();
            modelBuilder.Entity<Invoice>();
            modelBuilder.Entity<InvoiceLine>();
            modelBuilder.Entity<InvoiceLineTimeFixed>();
            modelBuilder.Entity<InvoiceLineTime>();
            modelBuilder.Entity<InvoiceLineProduct>();
            modelBuilder.Entity<InvoicePayment>();
            modelBuilder.Entity<PointTransaction>();
            modelBuilder.Entity<Gizmo.Data.UsageTimeLevel>();
        }
    }
}
