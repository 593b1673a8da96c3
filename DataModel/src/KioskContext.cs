using Microsoft.EntityFrameworkCore;

namespace DataModel
{
    public class KioskContext : DbContext
    {
        private readonly string databasePath;

        public KioskContext(string databasePath)
        {
            this.databasePath = databasePath;
        }

        public DbSet<Product> Products { get; set; }
        public DbSet<Setting> Settings { get; set; }
        public DbSet<Transaction> Transactions { get; set; }
        public DbSet<Sale> Sales { get; set; }
        public DbSet<Reload> Reloads { get; set; }
        public DbSet<Balance> Balances { get; set; }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={databasePath}");
        }
    }
}
