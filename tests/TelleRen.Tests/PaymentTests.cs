using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Stubs;
using TelleRen;
using TelleRen.Payments;
using Xunit;

// Defaults is process-wide, so the tests of this assembly run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// xUnit builds a fresh instance for every test, so each one gets its own database file and stub
/// servers, and Dispose stops them afterwards.
/// </summary>
public sealed class PaymentTests : IDisposable
{
    readonly StoreDatabase store = new StoreDatabase();
    readonly ScalapayServer scalapay = new ScalapayServer("spay-key");
    readonly CashmaticServer cashmatic = new CashmaticServer("cashier", "1234");

    public PaymentTests()
    {
        // Port 0 lets the system choose a free port; the settings below read Port back once the
        // stubs are listening.
        scalapay.Start(0);
        cashmatic.Start(0);
        store.Setting(1, "Scalapay", "HttpAddress", "http://127.0.0.1:" + scalapay.Port);
        store.Setting(1, "Scalapay", "StoreToken", "store-token-1");
        store.Setting(1, "CSMEndpoint", "CSMTUri", "http://127.0.0.1:" + cashmatic.Port);
        // Later tests overwrite these process-wide values, which is why the assembly turns off
        // parallel test runs.
        Defaults.ConnectionString = store.ConnectionString;
        Defaults.StoreId = 1;
        Defaults.CashRegister = 2;
    }

    public void Dispose()
    {
        scalapay.Dispose();
        cashmatic.Dispose();
        store.Dispose();
    }

    static List<ScalapayItem> Items() => new List<ScalapayItem> { new ScalapayItem { Name = "Sunglasses", Quantity = 1, Price = 120m, Cashier = "Op 7" } };

    [Fact]
    public async Task BarcodeOrderStatusAndRefund()
    {
        var client = new ScalapayClient("spay-key");
        ScalapayOrderResponse order = await client.CreateBarcodeOrder("SCALA-1", 120m, "DOC-1", Items());
        Assert.Equal("pending", order.Status);
        Assert.Equal("DOC-1", order.MerchantReference);
        // The stub keeps each order's fields under its token, so the test can check the amount the
        // server actually received.
        Assert.Equal(120m, (decimal)scalapay.Orders[order.Token]["amount"]);

        Assert.Equal(order.Token, (await client.GetInstoreOrder(order.Token)).Token);
        Assert.Contains("404", (await Assert.ThrowsAsync<HttpRequestException>(() => client.GetInstoreOrder("unknown"))).Message);

        // Of the 120 paid, 100 is refunded; 20.01 then exceeds the 20 left and the stub answers
        // 400, and a zero amount is refused with ArgumentException.
        Assert.True(client.RefundInstoreOrder(order.Token, 100m, null));
        Assert.Contains("Scalapay API error 400", Assert.Throws<HttpRequestException>(() => client.RefundInstoreOrder(order.Token, 20.01m, null)).Message);
        Assert.Throws<ArgumentException>(() => client.RefundInstoreOrder(order.Token, 0m, null));
        // A second refund is a request of its own, not a retry of the first.
        Assert.True(client.RefundInstoreOrder(order.Token, 20m, null));
        // The stub adds up the successful refunds: 100 + 20 = 120.
        Assert.Equal(120m, (decimal)scalapay.Orders[order.Token]["refunded"]);
    }

    [Fact]
    public async Task PayByLinkOrderNeedsAContactAndCanBeVoided()
    {
        var client = new ScalapayClient("spay-key");
        // A contact with no phone number is refused, and the stub records no order.
        await Assert.ThrowsAsync<ArgumentException>(() => client.CreatePayByLinkOrder(50m, "DOC-2", Items(), new ScalapayPaymentRequestContact()));
        Assert.Empty(scalapay.Orders);

        ScalapayOrderResponse order = await client.CreatePayByLinkOrder(50m, "DOC-2", Items(), new ScalapayPaymentRequestContact { PhoneNumber = "3331234567" });
        Assert.NotNull(order.CheckoutUrl);
        await client.VoidPayByLinkOrder(order.Token, null);
        Assert.Equal("voided", (await client.GetInstoreOrder(order.Token)).Status);
        // Voiding an order that is already voided fails with an HTTP error.
        await Assert.ThrowsAsync<HttpRequestException>(() => client.VoidPayByLinkOrder(order.Token, null));
    }

    [Fact]
    public async Task ConfigurationTestTellsAcceptedFromRejectedKeys()
    {
        ScalapayConfigurationTestResult good = await new ScalapayClient("spay-key").TestInstoreConfiguration();
        Assert.True(good.IsSuccessful && good.IsApiKeyVerified);
        // With an accepted key the probe still ends in a 404, which the client counts as a
        // verified key.
        Assert.Equal(404, good.HttpStatusCode);

        ScalapayConfigurationTestResult bad = await new ScalapayClient("wrong-key").TestInstoreConfiguration();
        Assert.False(bad.IsSuccessful || bad.IsApiKeyVerified);
        Assert.Equal("Scalapay API key was rejected.", bad.Message);
    }

    [Fact]
    public void CashPaymentWaitsForTheCashAndReturnsTheTransaction()
    {
        CashmaticResponseContent<LastTransactionResponse> result = new CashmaticClient("cashier", "1234").ExchangeAmount(12.55m);
        Assert.Equal("0", result.code);
        // Amounts come back in cents, so 12.55 becomes 1255 requested and inserted, and the
        // inserted denominations add up to the same 1255.
        Assert.Equal(("completed", 1255m, 1255m), (result.data.status, result.data.requested, result.data.inserted));
        Assert.Equal(1255, result.data.denominationsInserted.Sum(d => d.value));
    }

    [Fact]
    public void InvalidAmountRefusedLoginAndCancel()
    {
        var client = new CashmaticClient("cashier", "1234");
        var invalid = Assert.Throws<CashmaticException>(() => client.ExchangeAmount(0m));
        Assert.Equal(("Invalid amount", "Amount must be greater than zero."), (invalid.code, invalid.message));
        // A rejected login surfaces as the same CashmaticException type as an invalid amount.
        Assert.Throws<CashmaticException>(() => new CashmaticClient("cashier", "wrong").ExchangeAmount(5m));

        client.RenewOrLogin();
        Assert.Equal("0", client.StartPayment(40m).code);
        Assert.Equal("payment", client.GetActiveTransaction().data.operation);
        client.CancelPayment();
        LastTransactionResponse last = client.LastTransaction().data;
        Assert.Equal("cancelled", last.status);

        // Once the stored endpoint no longer parses as a URI, building the client fails in its
        // constructor with SatispayNotConfiguredException.
        store.Sql("UPDATE StoreSetup SET ParameterValue = 'not a uri' WHERE ParameterName = 'CSMEndpoint'");
        Assert.Throws<SatispayNotConfiguredException>(() => new CashmaticClient("cashier", "1234"));
    }

    [Fact]
    public void StoreSettingWinsOverGlobalAndMissingOnesGetTheirDefault()
    {
        store.Setting(null, "ReceiptFooter", "Line1", "global");
        // A row with a NULL StoreId applies to every store, until a row for store 1 replaces its
        // value.
        Assert.Equal("global", SettingsHelper.GetSettingFromDataBase("ReceiptFooter", "Line1", "", "default"));
        store.Setting(1, "ReceiptFooter", "Line1", "store");
        Assert.Equal("store", SettingsHelper.GetSettingFromDataBase("ReceiptFooter", "Line1", "", "default"));

        // With the last argument set, the missing setting comes back as the default and a row for
        // store 1 is written. The UPDATE then finds that row, and the next lookup returns its
        // changed value.
        Assert.Equal("default", SettingsHelper.GetSettingFromDataBase("ReceiptFooter", "Line2", "Second line", "default", true));
        store.Sql("UPDATE StoreSetup SET ParameterValue = 'changed' WHERE ParameterAttribute = 'Line2' AND StoreId = 1");
        Assert.Equal("changed", SettingsHelper.GetSettingFromDataBase("ReceiptFooter", "Line2", "Second line", "default", true));
    }
}
