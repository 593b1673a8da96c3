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
    }
}
