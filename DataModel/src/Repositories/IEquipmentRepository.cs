/*
 * Data access for the vending equipment, grouped by concern: settings, products and planogram
 * slots, images and data files, back office records awaiting upload, and transactions with sales,
 * reloads and balances. Callers in this program depend on only a few of its contracts.
 * ConfigurationService reads and writes settings by setting name. ShoppingActivity looks products
 * up by code to honour temperature locks.
 */
using System;
using System.Collections.Generic;
using DataModel.Entities;

namespace DataModel.Repositories
{
    public interface IEquipmentRepository
    {
        #region Settings
        /// <summary>
        /// ConfigurationService takes a null result as no saved value and then falls back to its
        /// settings file. An empty string counts as a saved value and hides the file's value.
        /// </summary>
        string GetSetting(string name);
        /// <summary>
        /// ConfigurationService.SaveToDB passes the setting name as SettingNames.ToString(), the
        /// same key that GetSetting is read with.
        /// </summary>
        void SaveSetting(string name, string value);
        #endregion

        #region Products
        List<Product> GetProducts();
        void SetTempLockByAreas(List<string> areas, bool locked);
        bool IsTempProbeLocked(List<string> areas);
        void ResetTempLocks();
        /// <summary>
        /// ShoppingActivity reads TempLocked on the result and treats a null product as not locked,
        /// so a code this does not find can still go into the cart.
        /// </summary>
        Product GetProduct(string code);
        void UpsertProduct(Product product);
        void RemoveProducts(List<Product> products);
        List<PlanogramSlot> GetPlanogramSlots(bool active);
        PlanogramSlot GetPlanogramSlot(int slotNum, bool active);
        void UpsertPlanogramSlot(PlanogramSlot slot);
        void UpsertDisplayograms(List<Displayogram> displayograms);
        #endregion

        #region Images and data files
        ProductImage GetProductImage(string productCode, ImageTypes imageType);
        void UpsertProductImages(List<ProductImage> images);
        void UpsertDataFile(DataFile dataFile);
        DataFile GetDataFile(string id);
        void RemoveDataFile(DataFile dataFile);
        IEnumerable<string> GetDataFileDownloadList(List<string> dataFileGuids);
        #endregion

        #region Back office: pending records, collections, messages, advertisements, promotions, stats
        List<Sale> GetAllPendingSales();
        void MarkPendingSalesComplete(List<Sale> sales);
        List<Reload> GetPendingReloads();
        void MarkPendingReloadsComplete(List<Reload> reloads);
        DateTime GetLastCollection();
        void MarkPendingCollectionsCollected();
        List<Bill> GetPendingCollections();
        void MarkPendingCollectionsComplete(List<Bill> bills);
        void AddMessage(MessageTypes type, string recipient, string subject, string body, Sale sale, string attachments);
        List<Message> GetPendingMessages();
        List<Message> GetPendingEvents();
        void MarkPendingMessagesComplete(List<Message> messages);
        List<Advertisement> GetAdvertisements();
        void RemoveAdvertisements(List<Advertisement> advertisements);
        void UpsertAdvertisement(Advertisement advertisement);
        List<Promotion> GetPromos();
        void RemovePromos(List<Promotion> promotions);
        void UpsertPromos(Promotion promotion);
        void RemovePromotionProducts(List<PromotionProduct> products);
        void UpsertNetworkUsage(List<Stats> stats);
        #endregion

        #region Transactions, Sales, Reloads and Balances
        void UpsertBalance(Balance balance);
        Balance GetBalanceByHash(string hash);
        List<Transaction> MarkAbandonedTransactions(DateTime olderThan);
        List<Transaction> GetOfflineCCReloads();
        List<Transaction> GetOfflineReloads();
        List<Transaction> GetOfflineSales();
        Transaction GetReloadTransaction(int id);
        int UpsertTransaction(Transaction transaction);
        void UpsertSale(Sale sale);
        void UpsertReload(Reload reload);
        #endregion
    }
}
