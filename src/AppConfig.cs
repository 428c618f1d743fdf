using System.Configuration;

namespace WebSocketsCmd.PluginConfig
{
    public static class AppConfig
    {
        /// <summary>
        /// Makes sure the .exe.config holds the Startup setting that Main reads: adds it as "0" when it
        /// is missing, and sets it to "0" when reset is true. Saves only when something changed.
        /// </summary>
        public static void Config(bool reset)
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            KeyValueConfigurationCollection settings = config.AppSettings.Settings;
            if (settings["Startup"] == null)
            {
                settings.Add("Startup", "0");
            }
            else if (reset && settings["Startup"].Value != "0")
            {
                settings["Startup"].Value = "0";
            }
            else
            {
                return;
            }
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }
    }
}
