using System;
using System.Configuration;
using System.IO;

namespace GarraNor
{
    /// <summary>
    /// Settings of this machine's user that the program changes as it runs (IsFirstTimeLoggedIn),
    /// kept in LocalApplicationData/ZalneRio/User.config. A key not saved there yet reads as the
    /// program's own appSettings give it.
    /// </summary>
    public static class UserConfigManager
    {
        public static KeyValueConfigurationCollection AppSettings
        {
            get
            {
                KeyValueConfigurationCollection settings = Open().AppSettings.Settings;
                foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                {
                    if (settings[key] == null)
                        settings.Add(key, ConfigurationManager.AppSettings[key]);
                }
                return settings;
            }
        }

        public static void SaveAppSetting_Set_Item(string key, string value)
        {
            Configuration configuration = Open();
            configuration.AppSettings.Settings.Remove(key);
            configuration.AppSettings.Settings.Add(key, value);
            configuration.Save(ConfigurationSaveMode.Modified);
        }

        private static Configuration Open()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalneRio");
            Directory.CreateDirectory(folder);
            ExeConfigurationFileMap map = new ExeConfigurationFileMap();
            map.ExeConfigFilename = Path.Combine(folder, "User.config");
            return ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None);
        }
    }
}
