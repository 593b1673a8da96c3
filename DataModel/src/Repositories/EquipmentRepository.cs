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
    }
}
