/*
 * Turns a free-form setting string into one of two UBL export profiles, and turns a profile into a
 * default folder name. Parse ignores case, hyphens, underscores and spaces before matching.
 */
using System;

namespace ElectronicInvoice
{
    internal static class UblExportProfiles
    {
        public static UblExportProfile Parse(string value)
        {
            // A null or blank setting selects PEPPOL instead of failing.
            if (string.IsNullOrWhiteSpace(value))
                return UblExportProfile.PeppolBisBillingV3;

            // Example: " peppol-bis_3 " becomes "PEPPOLBIS3", which matches the PEPPOL case.
            string normalized = value.Trim()
                .Replace("-", "")
                .Replace("_", "")
                .Replace(" ", "")
                .ToUpperInvariant();

            switch (normalized)
            {
                case "PEPPOL":
                case "PEPPOLBIS3":
                case "PEPPOLBISBILLINGV3":
                    return UblExportProfile.PeppolBisBillingV3;

                case "FLUX2":
                case "FLUX2UBL":
                case "FLUX2UBLEN16931FR":
                case "UBLEN16931FR":
                case "EN16931FR":
                    return UblExportProfile.Flux2UblEn16931Fr;

                default:
                    throw new Exception("Invalid FrenchUblProfile setting value: " + value);
            }
        }

        public static string GetDefaultFolderName(UblExportProfile profile)
        {
            switch (profile)
            {
                case UblExportProfile.Flux2UblEn16931Fr:
                    return "French Flux 2 UBL EN16931 FR";

                case UblExportProfile.PeppolBisBillingV3:
                // Any other enum value, including an undefined cast, also gets the PEPPOL folder
                // name.
                default:
                    return "French PDP UBL";
            }
        }
    }
}
