namespace ElectronicInvoice
{
    /// <summary>
    /// The UBL flavours the exporter can write; chosen by the FrenchUblProfile setting.
    /// </summary>
    internal enum UblExportProfile
    {
        PeppolBisBillingV3,
        Flux2UblEn16931Fr
    }
}
