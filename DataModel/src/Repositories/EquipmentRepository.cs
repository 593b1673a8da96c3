/*
 * Reads and writes every kiosk table through short-lived KioskContexts: each public method opens
 * its own context on the database path, does its work and disposes it, so no entity stays tracked
 * between calls. The constructor creates the schema when the file has none. Writes follow three
 * patterns: Upsert lets EF Core add or update by the generated key, AddOrReplace looks up a key
 * the caller gives and copies values onto the stored row, and ExecuteUpdate or ExecuteDelete
 * change rows in the database without loading them. Back office sync reads pending rows, then
 * marks them complete by the ids read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using DataModel.Entities;
using Newtonsoft.Json.Linq;

namespace DataModel.Repositories
{
    public class EquipmentRepository : IEquipmentRepository
    {
        /// <summary>
        /// Kept so each call can open a fresh context; the instance holds no context.
        /// </summary>
        private readonly string databasePath;

        public EquipmentRepository(string databasePath)
        {
            this.databasePath = databasePath;
            using (var db = new KioskContext(databasePath))
            {
                // EnsureCreated builds the tables from the model only when the database does not
                // exist yet; it does not migrate a file already created.
                db.Database.EnsureCreated();
            }
        }

        /// <summary>
        /// The caller owns the context, and each method here disposes it with using.
        /// </summary>
        private KioskContext Open() => new KioskContext(databasePath);

        #region Settings
        public string GetSetting(string name)
        {
            using (var db = Open())
            {
                // Gives null when no setting has this name.
                return db.Settings.Find(name)?.Value;
            }
        }

        public void SaveSetting(string name, string value)
        {
            using (var db = Open())
            {
                // Inserts when the name is new, otherwise overwrites the value; one SaveChanges
                // commits either case.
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
                // Runs one UPDATE in the database without loading products or calling SaveChanges.
                // For example, areas ["A"] with locked true locks every product whose Area is "A".
                db.Products.Where(x => areas.Contains(x.Area)).ExecuteUpdate(s => s.SetProperty(x => x.TempLocked, locked));
            }
        }

        public bool IsTempProbeLocked(List<string> areas)
        {
            using (var db = Open())
            {
                // True if any product in these areas is still locked; an empty list gives false.
                return db.Products.Any(x => areas.Contains(x.Area) && x.TempLocked);
            }
        }

        public void ResetTempLocks()
        {
            using (var db = Open())
            {
                // Clears every lock in every area.
                db.Products.Where(x => x.TempLocked).ExecuteUpdate(s => s.SetProperty(x => x.TempLocked, false));
            }
        }

        public Product GetProduct(string code)
        {
            using (var db = Open())
            {
                // Null when no product has this code.
                return db.Products.Find(code);
            }
        }

        /// <summary>
        /// Adds or replaces a product; a temperature lock stays as it is
        /// </summary>
        public void UpsertProduct(Product product)
        {
            using (var db = Open())
            {
                var existing = db.Products.Find(product.Code);
                if (existing == null)
                {
                    // A new product keeps whatever TempLocked the caller set.
                    db.Products.Add(product);
                }
                else
                {
                    // The stored lock is copied onto the incoming object before SetValues, so an
                    // incoming false cannot unlock it. For example, stored true and incoming false
                    // stays true. This changes the caller's object.
                    product.TempLocked = existing.TempLocked;
                    // SetValues copies each scalar property onto the tracked row, so only the
                    // columns that changed are written.
                    db.Entry(existing).CurrentValues.SetValues(product);
                }
                db.SaveChanges();
            }
        }

        public void RemoveProducts(List<Product> products)
        {
            // Only the codes are used; codes not stored are ignored, and an empty list deletes
            // nothing.
            var codes = products.Select(x => x.Code).ToList();
            using (var db = Open())
            {
                db.Products.Where(x => codes.Contains(x.Code)).ExecuteDelete();
            }
        }

        public List<PlanogramSlot> GetPlanogramSlots(bool active)
        {
            using (var db = Open())
            {
                // Pass false to get the waiting changes.
                return db.PlanogramSlots.Where(x => x.Active == active).ToList();
            }
        }

        public PlanogramSlot GetPlanogramSlot(int slotNum, bool active)
        {
            using (var db = Open())
            {
                // If several slots share this number and state, the first row the database returns
                // is taken, since no order is given.
                return db.PlanogramSlots.FirstOrDefault(x => x.SlotNum == slotNum && x.Active == active);
            }
        }

        public void UpsertPlanogramSlot(PlanogramSlot slot)
        {
            // Id 0 adds a new slot and a set Id updates that row.
            Upsert(slot);
        }

        /// <summary>
        /// Replaces every displayogram with these
        /// </summary>
        public void UpsertDisplayograms(List<Displayogram> displayograms)
        {
            using (var db = Open())
            {
                // Selections are deleted first because they refer to their displayogram. Both
                // deletes run at once, outside SaveChanges; AddRange then adds each displayogram
                // with its Selections, and SaveChanges commits the new rows.
                db.DisplayogramSelections.ExecuteDelete();
                db.Displayograms.ExecuteDelete();
                db.Displayograms.AddRange(displayograms);
                db.SaveChanges();
            }
        }
        #endregion

        #region Transactions, Sales, Reloads and Balances
        /// <summary>
        /// MarkAbandonedTransactions leaves any transaction with one of these statuses alone.
        /// </summary>
        private static readonly string[] finalStatuses = { "SUCCESS", "FAILURE", "CLOSEBATCH" };
        /// <summary>
        /// Offline transactions are returned for resending only while they have one of these
        /// statuses.
        /// </summary>
        private static readonly string[] pendingStatuses = { "SUBMITTED", "PROCESSING" };

        public void UpsertBalance(Balance balance)
        {
            // Keyed by the card hash, so a new balance for the same card overwrites the stored
            // one.
            AddOrReplace(balance, balance.Hash);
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
                // For example, with olderThan one hour ago, a PROCESSING transaction from two
                // hours ago is marked FAILURE and one from ten minutes ago is kept.
                var abandoned = db.Transactions.Where(x => x.TransactionDate < olderThan && !finalStatuses.Contains(x.Status)).ToList();
                // The entities are tracked, so SaveChanges writes the change, and the returned
                // list already shows FAILURE.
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
            // Both names are parsed from the stored text, so aliases such as SWIPE or
            // StoredValueReload match as well.
            return GetOfflineTransactions(x => Is(x.TransactionType, TransactionType.RELOAD) && Is(x.TransactionMethod, TransactionMethod.MSR));
        }

        /// <summary>
        /// Offline cash reloads still to be sent
        /// </summary>
        public List<Transaction> GetOfflineReloads()
        {
            // CASH also matches stored Cash and MERCHCASH.
            return GetOfflineTransactions(x => Is(x.TransactionType, TransactionType.RELOAD) && Is(x.TransactionMethod, TransactionMethod.CASH));
        }

        /// <summary>
        /// Offline purchases still to be sent
        /// </summary>
        public List<Transaction> GetOfflineSales()
        {
            // Any method counts, and aliases such as CREDITSALE or EMVSale match PURCHASE.
            return GetOfflineTransactions(x => Is(x.TransactionType, TransactionType.PURCHASE));
        }

        public Transaction GetReloadTransaction(int id)
        {
            using (var db = Open())
            {
                // Finds by the generated Id and returns the transaction whatever its type.
                return db.Transactions.Find(id);
            }
        }

        public int UpsertTransaction(Transaction transaction)
        {
            // For a new row, Upsert sets the generated Id on the object, so the caller gets the
            // new key back.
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
                // Update tracks the whole graph: entities with key 0 become Added, and those with
                // a key set become Modified with all their columns written; child lists such as
                // SaleItems or PromotionProducts are handled the same way. If a Modified row no
                // longer exists, SaveChanges throws a concurrency exception.
                db.Update(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Adds the entity, or replaces the values of the one stored under its key
        /// </summary>
        private void AddOrReplace<T>(T entity, object key) where T : class
        {
            using (var db = Open())
            {
                // The key must have the entity's key type, because Find throws on a mismatch; pass
                // an int Id as an int.
                var existing = db.Set<T>().Find(key);
                if (existing == null)
                {
                    db.Add(entity);
                }
                else
                {
                    // Only scalar values are copied; navigation properties are not.
                    db.Entry(existing).CurrentValues.SetValues(entity);
                }
                db.SaveChanges();
            }
        }

        private List<Transaction> GetOfflineTransactions(Func<Transaction, bool> match)
        {
            using (var db = Open())
            {
                // The offline and status filters run in SQL with the oldest first. The match then
                // runs in memory, because Is cannot be translated to SQL, and the date order is
                // kept.
                return db.Transactions.Where(x => x.Offline && pendingStatuses.Contains(x.Status)).OrderBy(x => x.TransactionDate)
                    .AsEnumerable().Where(match).ToList();
            }
        }

        /// <summary>
        /// The enums are stored by name and one value has several names, so compare values
        /// </summary>
        private static bool Is<TEnum>(string name, TEnum value) where TEnum : struct, Enum
        {
            // For example, a stored "CardSwipe" parses to MSR and equals TransactionMethod.MSR; a
            // null or unknown name fails TryParse and gives false.
            return Enum.TryParse(name, out TEnum parsed) && parsed.Equals(value);
        }
        #endregion

        #region Images and data files
        public ProductImage GetProductImage(string productCode, ImageTypes imageType)
        {
            // Image types are stored by name, so the query compares against the enum's name.
            var type = imageType.ToString();
            using (var db = Open())
            {
                var image = db.ProductImages.FirstOrDefault(x => x.ProductCode == productCode && x.ImageType == type);
                // DataFile is not a column, so it is loaded separately; it stays null when the
                // image has no file id or the file is not held.
                if (image?.DataFileId != null)
                {
                    image.DataFile = db.DataFiles.Find(image.DataFileId);
                }
                return image;
            }
        }

        public void UpsertProductImages(List<ProductImage> images)
        {
            // Each image is saved in its own context and commit, so a failure midway leaves the
            // earlier images saved.
            images.ForEach(Upsert);
        }

        public void UpsertDataFile(DataFile dataFile)
        {
            // Keyed by guid, so storing the same file again replaces its bytes.
            AddOrReplace(dataFile, dataFile.Id);
        }

        public DataFile GetDataFile(string id)
        {
            using (var db = Open())
            {
                return db.DataFiles.Find(id);
            }
        }

        public void RemoveDataFile(DataFile dataFile)
        {
            // A null file gives a null id, which matches no row; the row is deleted without
            // loading its data.
            var id = dataFile?.Id;
            using (var db = Open())
            {
                db.DataFiles.Where(x => x.Id == id).ExecuteDelete();
            }
        }

        /// <summary>
        /// The guids of the files not yet held
        /// </summary>
        public IEnumerable<string> GetDataFileDownloadList(List<string> dataFileGuids)
        {
            using (var db = Open())
            {
                // Only the ids are read, not the file bytes.
                var held = db.DataFiles.Where(x => dataFileGuids.Contains(x.Id)).Select(x => x.Id).ToList();
                // Except also drops duplicates. For example, guids [a, b, a] with a held give [b].
                return dataFileGuids.Except(held).ToList();
            }
        }
        #endregion

        #region Back office: pending records, collections, messages, advertisements, promotions, stats
        public List<Sale> GetAllPendingSales()
        {
            using (var db = Open())
            {
                // Include loads each sale's items, and ordering by Id gives the sales in the order
                // they were stored.
                return db.Sales.Include(x => x.SaleItems).Where(x => !x.Sent).OrderBy(x => x.Id).ToList();
            }
        }

        public void MarkPendingSalesComplete(List<Sale> sales)
        {
            var ids = sales.Select(x => x.Id).ToList();
            using (var db = Open())
            {
                // Only the ids read earlier are marked, so sales added after GetAllPendingSales
                // stay pending.
                db.Sales.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Sent, true));
            }
        }

        public List<Reload> GetPendingReloads()
        {
            using (var db = Open())
            {
                return db.Reloads.Where(x => !x.Sent).OrderBy(x => x.Id).ToList();
            }
        }

        public void MarkPendingReloadsComplete(List<Reload> reloads)
        {
            var ids = reloads.Select(x => x.Id).ToList();
            using (var db = Open())
            {
                db.Reloads.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Sent, true));
            }
        }

        public DateTime GetLastCollection()
        {
            using (var db = Open())
            {
                // The latest collection date over all bills; with no collected bill, Max gives
                // null and DateTime.MinValue is returned.
                return db.Bills.Max(x => x.CollectionDate) ?? DateTime.MinValue;
            }
        }

        /// <summary>
        /// The cash box is emptied: every bill not yet collected is collected now
        /// </summary>
        public void MarkPendingCollectionsCollected()
        {
            // Taken once so every bill in this collection gets the same date; it is nullable to
            // match CollectionDate in SetProperty.
            DateTime? now = DateTime.Now;
            using (var db = Open())
            {
                db.Bills.Where(x => x.CollectionDate == null).ExecuteUpdate(s => s.SetProperty(x => x.CollectionDate, now));
            }
        }

        /// <summary>
        /// Collected bills not yet posted
        /// </summary>
        public List<Bill> GetPendingCollections()
        {
            using (var db = Open())
            {
                // A bill stays in this list until MarkPendingCollectionsComplete sets Posted.
                return db.Bills.Where(x => x.CollectionDate != null && !x.Posted).ToList();
            }
        }

        public void MarkPendingCollectionsComplete(List<Bill> bills)
        {
            var ids = bills.Select(x => x.Id).ToList();
            using (var db = Open())
            {
                db.Bills.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Posted, true));
            }
        }

        /// <summary>
        /// Stores a message; the sale as JSON with its date as the TransactionDateOffset the back office reads
        /// </summary>
        public void AddMessage(MessageTypes type, string recipient, string subject, string body, Sale sale, string attachments)
        {
            string saleJson = null;
            if (sale != null)
            {
                // The sale is serialized with Json.NET defaults, including its SaleItems.
                var json = JObject.FromObject(sale);
                // A Utc date gets offset zero, and a Local or Unspecified one gets the machine's
                // local offset. For example, 10:00 at UTC+2 becomes 10:00+02:00.
                json["TransactionDateOffset"] = new DateTimeOffset(sale.TransactionDate);
                saleJson = json.ToString();
            }
            using (var db = Open())
            {
                // MessageTime is local time, and Sent starts false so that the pending queries
                // return the message.
                db.Messages.Add(new Message { MessageType = type, MessageTime = DateTime.Now, Recipient = recipient, Subject = subject, Body = body, Sale = saleJson, Attachments = attachments });
                db.SaveChanges();
            }
        }

        public List<Message> GetPendingMessages()
        {
            using (var db = Open())
            {
                return db.Messages.Where(x => !x.Sent && x.Recipient != null && x.Recipient != "").OrderBy(x => x.Id).ToList();
            }
        }

        public List<Message> GetPendingEvents()
        {
            using (var db = Open())
            {
                // Null and empty both count as no recipient, so these two queries split the unsent
                // rows with none left out.
                return db.Messages.Where(x => !x.Sent && (x.Recipient == null || x.Recipient == "")).OrderBy(x => x.Id).ToList();
            }
        }

        public void MarkPendingMessagesComplete(List<Message> messages)
        {
            var ids = messages.Select(x => x.Id).ToList();
            using (var db = Open())
            {
                db.Messages.Where(x => ids.Contains(x.Id)).ExecuteUpdate(s => s.SetProperty(x => x.Sent, true));
            }
        }

        public List<Advertisement> GetAdvertisements()
        {
            using (var db = Open())
            {
                var advertisements = db.Advertisements.ToList();
                // One lookup for each advertisement that has a file; an advertisement whose file
                // is not held gets null.
                advertisements.ForEach(x => x.DataFile = x.DataFileGuid == null ? null : db.DataFiles.Find(x.DataFileGuid));
                return advertisements;
            }
        }

        public void RemoveAdvertisements(List<Advertisement> advertisements)
        {
            var ids = advertisements.Select(x => x.Id).ToList();
            using (var db = Open())
            {
                db.Advertisements.Where(x => ids.Contains(x.Id)).ExecuteDelete();
            }
        }

        public void UpsertAdvertisement(Advertisement advertisement)
        {
            // These ids come from outside rather than being generated, so the row is found by Id
            // instead of going through Upsert.
            AddOrReplace(advertisement, advertisement.Id);
        }

        public List<Promotion> GetPromos()
        {
            using (var db = Open())
            {
                // Include brings each promotion's products along.
                return db.Promotions.Include(x => x.PromotionProducts).ToList();
            }
        }

        public void RemovePromos(List<Promotion> promotions)
        {
            var ids = promotions.Select(x => x.Id).ToList();
            using (var db = Open())
            {
                // Products are deleted first because they refer to their promotion through
                // PromotionId.
                db.PromotionProducts.Where(x => ids.Contains(x.PromotionId)).ExecuteDelete();
                db.Promotions.Where(x => ids.Contains(x.Id)).ExecuteDelete();
            }
        }

        /// <summary>
        /// Saves the promotion with its products
        /// </summary>
        public void UpsertPromos(Promotion promotion)
        {
            // Products with Id 0 are added and the others updated; products no longer in the list
            // stay stored until RemovePromotionProducts deletes them.
            Upsert(promotion);
        }

        public void RemovePromotionProducts(List<PromotionProduct> products)
        {
            var ids = products.Select(x => x.Id).ToList();
            using (var db = Open())
            {
                db.PromotionProducts.Where(x => ids.Contains(x.Id)).ExecuteDelete();
            }
        }

        public void UpsertNetworkUsage(List<Stats> stats)
        {
            // Each entry is stored by its Key with its own context and commit; an existing key
            // gets the new value.
            stats.ForEach(x => AddOrReplace(x, x.Key));
        }
        #endregion
    }
}
