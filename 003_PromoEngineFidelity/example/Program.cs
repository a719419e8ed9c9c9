// Example of part 003: enrols a virtual fidelity card as the POS does and reads it back.
// Usage: PromoEngineFidelity.Example <store connection string> <first name> <last name> <email>
//        PromoEngineFidelity.Example <store connection string> <card barcode>   (reads an existing card)
using System;
using System.Data.SqlClient;
using PromoEngine.Fidelity;

public static class Program
{
    public static int Main(string[] args)
    {
        // Exactly two arguments reads an existing card. Four or more enrol a new card, and any
        // past the fourth are ignored. Three, or fewer than two, is a usage error.
        if (args.Length != 2 && args.Length < 4)
        {
            Console.Error.WriteLine("Usage: PromoEngineFidelity.Example <store connection string> (<first name> <last name> <email> | <card barcode>)");
            return 2;
        }
        // Store and register ids are fixed at 1 for the example.
        FidelityDefaults.RemoteConnectionString = args[0];
        FidelityDefaults.StoreId = 1;
        FidelityDefaults.CashRegister = 1;
        try
        {
            EngageCRMFidelityEngine engine = new EngageCRMFidelityEngine();
            // Read-only path that only prints the card whose barcode is args[1].
            if (args.Length == 2)
            {
                Print(engine, args[1]);
                return 0;
            }
            // Gender 1 is the male code documented on EnrollRequest. Marketing consent is given,
            // and the other consents stay false.
            FidelityResponse card = engine.GetVirtualCard(new EnrollRequest { firstName = args[1], lastName = args[2], email = args[3], gender = 1, marketingContent = true });
            Console.WriteLine("New card {0} for contact {1}", card.CardNumber, card.contactInfo.ContactId);

            // The POS records the card and its contact, so that the barcode leads to the CRM contact.
            using (SqlConnection connection = new SqlConnection(args[0]))
            {
                connection.Open();
                // Both INSERTs run in one command. Card type 1 matters, because
                // GetFidelityRedemptionRules joins FidelityCards on FidelityCardTypeId, so the
                // rules printed afterwards are those of type 1.
                SqlCommand command = new SqlCommand(
                    "INSERT INTO Contacts (ContactId, ExternalCode) VALUES (@ContactId, @ExternalCode); " +
                    "INSERT INTO FidelityCards (ContactId, FidelityCardTypeId, CardBarcode, IsEnabled, ActivationStoreId, ActivationTime) VALUES (@ContactId, 1, @CardBarcode, 1, @StoreId, @Now)", connection);
                command.Parameters.AddWithValue("@ContactId", card.contactInfo.ContactId);
                command.Parameters.AddWithValue("@ExternalCode", card.contactInfo.ExternalCode);
                command.Parameters.AddWithValue("@CardBarcode", card.CardNumber);
                command.Parameters.AddWithValue("@StoreId", FidelityDefaults.StoreId);
                // Local time, not UTC.
                command.Parameters.AddWithValue("@Now", DateTime.Now);
                command.ExecuteNonQuery();
            }

            // The card is read back only after its FidelityCards row exists, because the rule
            // query finds the card type through that row.
            Print(engine, card.CardNumber);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }

    private static void Print(EngageCRMFidelityEngine engine, string barcode)
    {
        FidelityResponse info = engine.GetCardInfo(barcode);
        // A null ExpireDate prints as empty text after "expires".
        Console.WriteLine("Card {0}: {1} points, expires {2:yyyy-MM-dd}", info.CardNumber, info.CardInfo.AvailablePointsAmount, info.CardInfo.ExpireDate);
        // Asks for every rule of the card type (getRulesNotReached true, usedPoints 0), then marks
        // the rules above the balance. With 150 points, a 200-point rule prints "(not reached)".
        foreach (RedemptionRule rule in engine.GetFidelityRedemptionRules(barcode, info.CardInfo.AvailablePointsAmount, 0, true))
            Console.WriteLine("Rule {0}: {1} points, {2}{3}", rule.FidelityRedemptionRuleId, rule.Points, rule.Description,
                rule.Points <= info.CardInfo.AvailablePointsAmount ? "" : " (not reached)");
    }
}
