namespace TelleRen
{
    public static class SettingsHelper
    {
        /// <summary>
        /// Reads a store setting for Defaults' store and register; a missing one is stored with its
        /// default, which is returned.
        /// </summary>
        public static string GetSettingFromDataBase(string name, string attribute, string description, string defaultValue, bool isSystemSetting = false)
        {
            return PromoEngine.StoreSettings.GetSettingFromDataBase(Defaults.ConnectionString, Defaults.StoreId, Defaults.CashRegister,
                name, attribute, description, defaultValue, isSystemSetting);
        }
    }
}
