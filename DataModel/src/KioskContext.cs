/*
 * An Entity Framework Core context over a SQLite file whose path is given at construction, with
 * one DbSet for each table the kiosk keeps.
 */
using DataModel.Entities;
using Microsoft.EntityFrameworkCore;

namespace DataModel
{
    public class KioskContext : DbContext
    {
        /// <summary>
        /// Set once; every context the repository opens points at this same file.
        /// </summary>
        private readonly string databasePath;

        /// <summary>
        /// Nothing is opened here; the connection is set up in OnConfiguring when the context is
        /// first used.
        /// </summary>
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
        public DbSet<Bill> Bills { get; set; }
        public DbSet<PlanogramSlot> PlanogramSlots { get; set; }
        public DbSet<Displayogram> Displayograms { get; set; }
        public DbSet<DisplayogramSelection> DisplayogramSelections { get; set; }
        public DbSet<ProductImage> ProductImages { get; set; }
        public DbSet<DataFile> DataFiles { get; set; }
        public DbSet<Message> Messages { get; set; }
        public DbSet<Advertisement> Advertisements { get; set; }
        public DbSet<Promotion> Promotions { get; set; }
        public DbSet<PromotionProduct> PromotionProducts { get; set; }
        public DbSet<Stats> Stats { get; set; }

        /// <summary>
        /// EF Core calls this the first time the context needs its options; the path becomes the
        /// Data Source of the SQLite connection string.
        /// </summary>
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            optionsBuilder.UseSqlite($"Data Source={databasePath}");
        }
    }
}
