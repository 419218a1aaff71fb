/*
 * Holds the plugin's three settings as static entries, which BindConfig fills from the plugin's
 * config file when Main.Awake starts. Until that call the fields are null, so reading their Value
 * before Awake fails, and the ranges given in the descriptions are not checked here.
 */
using BepInEx.Configuration;

namespace FTK_MultiMax_Rework
{
    public static class ConfigHandler
    {
        public static ConfigEntry<int> MaxPlayersConfig;
        public static ConfigEntry<bool> TurnReminderEnabledConfig;
        public static ConfigEntry<int> TurnReminderIdleSecondsConfig;

        // Binds every entry from the plugin's .cfg file; a missing key is written with its default.
        public static void BindConfig(ConfigFile config)
        {
            MaxPlayersConfig = config.Bind("General", "MaxPlayers", 5, "Largest roster the character-creation screen offers (1 to 5).");
            TurnReminderEnabledConfig = config.Bind("TurnReminder", "Enabled", true, "Show a reminder to end the turn after idling on the overworld.");
            TurnReminderIdleSecondsConfig = config.Bind("TurnReminder", "IdleSeconds", 30, "Idle seconds before the reminder shows (5 to 600).");
        }
    }
}
