/*
 * Builds the device list once, at construction, from a comma-separated setting of class names.
 * Each device is created by reflection from this assembly and namespace. Callers then fetch a
 * device by the interface it implements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NLog;
using Service.Configuration;
using Service.Configuration.Enums;

namespace Service.Device
{
    /// <summary>
    /// Holds the attached devices named (by class) in the DEVICES_ATTACHED setting
    /// </summary>
    public class DeviceService : IDeviceService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string SERVICE_NAME = "Device Service";

        private readonly List<object> devices = new List<object>();

        public DeviceService(IConfigurationService configurationService)
        {
            // With "MockUcb, MockSensorBoard" the trimmed names MockUcb and MockSensorBoard are
            // each looked up; empty entries from stray commas are dropped.
            foreach (var name in configurationService.GetValue(SettingNames.DEVICES_ATTACHED).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var type = typeof(DeviceService).Assembly.GetType($"{typeof(DeviceService).Namespace}.{name}");
                if (type == null)
                {
                    logger.Error($"{SERVICE_NAME} - Unknown device {name}");
                    continue;
                }
                // Activator needs a public parameterless constructor and throws otherwise, which
                // stops construction.
                devices.Add(Activator.CreateInstance(type));
                logger.Info($"{SERVICE_NAME} - Attached {name}");
            }
        }

        public T GetDevice<T>()
        {
            // Gives the first attached device assignable to T, or default (null for an interface)
            // when none is.
            return devices.OfType<T>().FirstOrDefault();
        }

        public long GetTeamViewerId()
        {
            if (OperatingSystem.IsWindows())
            {
                return Convert.ToInt64(Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\TeamViewer", "ClientID", 0) ?? 0);
            }
            return 0;
        }
    }
}
