/*
 * The EF Core context of the portal data; each set property returns Set<T>() on access, so it is
 * never null and needs no setter.
 */
using Microsoft.EntityFrameworkCore;
using Braritor.DownloadPortal.Domain;

namespace Braritor.DownloadPortal.Infrastructure
{
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }

        public DbSet<Customer> Customers => Set<Customer>();
        public DbSet<Product> Products => Set<Product>();
        public DbSet<ProductBuild> ProductBuilds => Set<ProductBuild>();
        public DbSet<Subscription> Subscriptions => Set<Subscription>();
        public DbSet<DownloadHistory> DownloadHistories => Set<DownloadHistory>();
    }
}
