// Example of part 002: one cash payment on the Cashmatic machine and one Scalapay barcode order.
// Usage: TelleRen.Example <store connection string> <cashmatic user> <cashmatic password> <scalapay api key> <amount> <scalapay barcode>
using System;
using System.Collections.Generic;
using System.Globalization;
using TelleRen;
using TelleRen.Payments;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 6)
        {
            Console.Error.WriteLine("Usage: TelleRen.Example <store connection string> <cashmatic user> <cashmatic password> <scalapay api key> <amount> <scalapay barcode>");
            return 2;
        }
        // SettingsHelper reads Defaults for store settings, so these are filled in before any
        // client is created.
        Defaults.ConnectionString = args[0];
        Defaults.StoreId = 1;
        Defaults.CashRegister = 1;
        // Parsed with the invariant culture, so the decimal separator is always a dot, as in
        // 12.50. This runs before the try, so a malformed amount does not become exit code 1.
        decimal amount = decimal.Parse(args[4], CultureInfo.InvariantCulture);
        try
        {
            // The cash payment runs first. If it throws, the barcode order is never attempted.
            CashmaticResponseContent<LastTransactionResponse> cash = new CashmaticClient(args[1], args[2]).ExchangeAmount(amount);
            Console.WriteLine("Cash payment {0}: {1}, requested {2}, inserted {3} cents in {4} notes and coins",
                cash.data.id, cash.data.status, cash.data.requested, cash.data.inserted, cash.data.denominationsInserted.Count);

            // GetAwaiter().GetResult() blocks on the async order call and surfaces its exception
            // unwrapped to the catch below. The single item's price equals the whole amount.
            ScalapayOrderResponse order = new ScalapayClient(args[3]).CreateBarcodeOrder(args[5], amount, "DOC-0001",
                new List<ScalapayItem> { new ScalapayItem { Name = "Sunglasses", Gtin = "4006381333931", Quantity = 1, Price = amount, Cashier = "Operator 1" } }).GetAwaiter().GetResult();
            Console.WriteLine("Scalapay order {0}: {1}", order.Token, order.Status);
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
