/*
 * Process-wide settable connection strings and store and register ids; EngageCRMFidelityEngine's
 * parameterless constructor reads three of them, so they must be set first.
 */
namespace PromoEngine.Fidelity
{
    public static class FidelityDefaults
    {
        public static string LocalConnectionString { get; set; }
        public static string RemoteConnectionString { get; set; }
        public static string CentralConnectionString { get; set; }

        public static int StoreId { get; set; }
        public static int CashRegister { get; set; }
    }
}
