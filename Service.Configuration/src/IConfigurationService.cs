/*
 * Reads settings as text or as converted types with defaults, and saves overriding values to the
 * database.
 */
using System;
using Service.Configuration.Enums;

namespace Service.Configuration
{
    public interface IConfigurationService
    {
        string GetValue(SettingNames name);
        T GetValue<T>(SettingNames name, T defaultValue);
        TEnum GetValue<TEnum>(SettingNames name) where TEnum : struct, Enum;
        void SaveToDB(SettingNames name, string value, bool isSecret = false, bool logChange = true);
    }
}
