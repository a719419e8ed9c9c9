namespace TelleRen
{
    /// <summary>
    /// The store database, store and register the library works for; set by the program that uses it.
    /// </summary>
    public static class Defaults
    {
        public static string ConnectionString { get; set; }
        public static int StoreId { get; set; }
        public static int CashRegister { get; set; }
    }
}
