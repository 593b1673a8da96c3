using System;
using System.Collections.Generic;

namespace DataModel.Repositories
{
    public interface IEquipmentRepository
    {
        #region Settings
        string GetSetting(string name);
        void SaveSetting(string name, string value);
        #endregion

        #region Products
        List<Product> GetProducts();
        void SetTempLockByAreas(List<string> areas, bool locked);
        bool IsTempProbeLocked(List<string> areas);
        void ResetTempLocks();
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
