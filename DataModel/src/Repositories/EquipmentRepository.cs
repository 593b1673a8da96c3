using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;

namespace DataModel.Repositories
{
    public class EquipmentRepository : IEquipmentRepository
    {
        private readonly string databasePath;

        public EquipmentRepository(string databasePath)
        {
            this.databasePath = databasePath;
            using (var db = new KioskContext(databasePath))
            {
                db.Database.EnsureCreated();
            }
        }

        private KioskContext Open() => new KioskContext(databasePath);

        #region Settings
        public string GetSetting(string name)
        {
            using (var db = Open())
            {
                return db.Settings.Find(name)?.Value;
            }
        }

        public void SaveSetting(string name, string value)
        {
            using (var db = Open())
            {
                var setting = db.Settings.Find(name);
                if (setting == null)
                {
                    db.Settings.Add(new Setting { Name = name, Value = value });
                }
                else
                {
                    setting.Value = value;
                }
                db.SaveChanges();
            }
        }
        #endregion

        #region Products
        public List<Product> GetProducts()
        {
            using (var db = Open())
            {
                return db.Products.ToList();
            }
        }

        public void SetTempLockByAreas(List<string> areas, bool locked)
        {
            using (var db = Open())
            {
                db.Products.Where(x => areas.Contains(x.Area)).ExecuteUpdate(s => s.SetProperty(x => x.TempLocked, locked));
            }
        }

        public bool IsTempProbeLocked(List<string> areas)
        {
            using (var db = Open())
            {
                return db.Products.Any(x => areas.Contains(x.Area) && x.TempLocked);
            }
        }

        public void ResetTempLocks()
        {
            using (var db = Open())
            {
                db.Products.Where(x => x.TempLocked).ExecuteUpdate(s => s.SetProperty(x => x.TempLocked, false));
            }
        }
        #endregion

        #region Transactions, Sales, Reloads and Balances
        private static readonly string[] finalStatuses = { "SUCCESS", "FAILURE", "CLOSEBATCH" };
        private static readonly string[] pendingStatuses = { "SUBMITTED", "PROCESSING" };

        public void UpsertBalance(Balance balance)
        {
            using (var db = Open())
            {
                var existing = db.Balances.Find(balance.Hash);
                if (existing == null)
                {
                    db.Balances.Add(balance);
                }
                else
                {
                    db.Entry(existing).CurrentValues.SetValues(balance);
                }
                db.SaveChanges();
            }
        }

        public Balance GetBalanceByHash(string hash)
        {
            using (var db = Open())
            {
                return db.Balances.Find(hash);
            }
        }

        /// <summary>
        /// Sets the transactions not yet final and dated before olderThan to FAILURE and returns them
        /// </summary>
        public List<Transaction> MarkAbandonedTransactions(DateTime olderThan)
        {
            using (var db = Open())
            {
                var abandoned = db.Transactions.Where(x => x.TransactionDate < olderThan && !finalStatuses.Contains(x.Status)).ToList();
                abandoned.ForEach(x => x.Status = "FAILURE");
                db.SaveChanges();
                return abandoned;
            }
        }

        /// <summary>
        /// Offline card (MSR) reloads still to be sent
        /// </summary>
        public List<Transaction> GetOfflineCCReloads()
        {
            return GetOfflineTransactions(x => Is(x.TransactionType, TransactionType.RELOAD) && Is(x.TransactionMethod, TransactionMethod.MSR));
        }

        /// <summary>
        /// Offline cash reloads still to be sent
        /// </summary>
        public List<Transaction> GetOfflineReloads()
        {
            return GetOfflineTransactions(x => Is(x.TransactionType, TransactionType.RELOAD) && Is(x.TransactionMethod, TransactionMethod.CASH));
        }

        /// <summary>
        /// Offline purchases still to be sent
        /// </summary>
        public List<Transaction> GetOfflineSales()
        {
            return GetOfflineTransactions(x => Is(x.TransactionType, TransactionType.PURCHASE));
        }

        public Transaction GetReloadTransaction(int id)
        {
            using (var db = Open())
            {
                return db.Transactions.Find(id);
            }
        }

        public int UpsertTransaction(Transaction transaction)
        {
            Upsert(transaction);
            return transaction.Id;
        }

        public void UpsertSale(Sale sale)
        {
            Upsert(sale);
        }

        public void UpsertReload(Reload reload)
        {
            Upsert(reload);
        }

        /// <summary>
        /// Adds an entity whose generated Id is not yet set, updates one whose Id is
        /// </summary>
        private void Upsert(object entity)
        {
            using (var db = Open())
            {
                db.Update(entity);
                db.SaveChanges();
            }
        }

        private List<Transaction> GetOfflineTransactions(Func<Transaction, bool> match)
        {
            using (var db = Open())
            {
                return db.Transactions.Where(x => x.Offline && pendingStatuses.Contains(x.Status)).OrderBy(x => x.TransactionDate)
                    .AsEnumerable().Where(match).ToList();
            }
        }

        /// <summary>
        /// The enums are stored by name and one value has several names, so compare values
        /// </summary>
        private static bool Is<TEnum>(string name, TEnum value) where TEnum : struct, Enum
        {
            return Enum.TryParse(name, out TEnum parsed) && parsed.Equals(value);
        }
        #endregion
    }
}
