using System;
using System.IO;
using System.Linq;
using DataModel.Repositories;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Service.Configuration;
using Service.Configuration.Enums;
using Service.Device;

namespace Kiosk.Tests
{
    /// <summary>
    /// The kiosk's own parts as App joins them, on a settings file and SQLite database of the test's own
    /// </summary>
    public sealed class TestKiosk : IDisposable
    {
        /// <summary>
        /// Each instance gets its own temporary folder, so tests never share settings or a
        /// database.
        /// </summary>
        public string Folder { get; } = Directory.CreateTempSubdirectory("kiosk").FullName;
        public EquipmentRepository Repository { get; private set; }
        public ConfigurationService Configuration { get; private set; }
        public DeviceService Devices { get; private set; }

        public TestKiosk(params (SettingNames name, string value)[] settings)
        {
            // Settings are keyed by enum name. A setting passed twice makes ToDictionary throw.
            File.WriteAllText(Path.Combine(Folder, "settings.json"), JsonConvert.SerializeObject(settings.ToDictionary(x => x.name.ToString(), x => x.value)));
            Restart();
        }

        /// <summary>
        /// As at a new start of the program: the same files, new instances
        /// </summary>
        public void Restart()
        {
            // Order matters: configuration needs the repository, and devices need the
            // configuration.
            Repository = new EquipmentRepository(Path.Combine(Folder, "kiosk.db"));
            Configuration = new ConfigurationService(Path.Combine(Folder, "settings.json"), Repository);
            Devices = new DeviceService(Configuration);
        }

        public void AddProducts(params DataModel.Product[] products)
        {
            using (var db = new DataModel.KioskContext(Path.Combine(Folder, "kiosk.db")))
            {
                db.Products.AddRange(products);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Waits, a few seconds at the most, until the condition holds
        /// </summary>
        public static bool Eventually(Func<bool> condition, int seconds = 5)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < until)
            {
                if (condition()) return true;
                System.Threading.Thread.Sleep(20);
            }
            // One last check after the deadline, so a condition met during the final sleep still
            // counts.
            return condition();
        }

        public void Dispose()
        {
            // Pooled SQLite connections can keep kiosk.db open, which would stop the folder from
            // being deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(Folder, true);
        }
    }
}
