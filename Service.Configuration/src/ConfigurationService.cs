/*
 * Resolves named settings by checking the repository first and the JSON settings file second. It
 * converts the text to the type a caller asks for, and falls back to a given default on blank or
 * unconvertible values. The file is read once in the constructor, so edits to it need a restart,
 * while database values are read on every call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using DataModel.Repositories;
using Newtonsoft.Json;
using NLog;
using Service.Configuration.Enums;

namespace Service.Configuration
{
    /// <summary>
    /// Settings from a JSON file (setting name to value); a value saved to the database wins over the file
    /// </summary>
    public class ConfigurationService : IConfigurationService
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
        private const string SERVICE_NAME = "Configuration Service";

        private readonly Dictionary<string, string> fileSettings;
        private readonly IEquipmentRepository repository;

        public ConfigurationService(string settingsFile, IEquipmentRepository repository)
        {
            this.repository = repository;
            // A file holding just null deserializes to null and is replaced by an empty map; a
            // missing or malformed file throws here.
            fileSettings = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(settingsFile))
                ?? new Dictionary<string, string>();
        }

        public string GetValue(SettingNames name)
        {
            var value = repository.GetSetting(name.ToString());
            if (value == null)
            {
                fileSettings.TryGetValue(name.ToString(), out value);
            }
            return value ?? string.Empty;
        }

        public T GetValue<T>(SettingNames name, T defaultValue)
        {
            var value = GetValue(name);
            if (string.IsNullOrWhiteSpace(value))
            {
                return defaultValue;
            }
            try
            {
                if (typeof(T).IsEnum)
                {
                    // Enum names match case-insensitively, so "debug" and "Debug" both parse.
                    return (T)Enum.Parse(typeof(T), value, true);
                }
                // Invariant culture makes "1.5" parse as 1.5 for a decimal setting whatever the
                // machine's locale.
                return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{SERVICE_NAME} - {name} value '{value}' is not a {typeof(T).Name}, using {defaultValue}");
                return defaultValue;
            }
        }

        public TEnum GetValue<TEnum>(SettingNames name) where TEnum : struct, Enum
        {
            // A blank or unparseable setting gives the enum's zero value.
            return GetValue(name, default(TEnum));
        }

        public void SaveToDB(SettingNames name, string value, bool isSecret = false, bool logChange = true)
        {
            repository.SaveSetting(name.ToString(), value);
            if (logChange)
            {
                logger.Info($"{SERVICE_NAME} - {name} saved as {(isSecret ? "********" : value)}");
            }
        }
    }
}
