using System;
using System.Linq;
using System.Text.Json.Nodes;
using PromoEngine.Fidelity;
using Stubs;
using Xunit;

public sealed class EngageEngineTests : IDisposable
{
    readonly StoreDatabase store = new StoreDatabase();
    readonly EngageCrmServer crm = new EngageCrmServer("tenant", "client", "secret", "app", "shared");

    public EngageEngineTests()
    {
        crm.Start(0);
        // The endpoint points at the stub's port, which is known only after Start(0) has taken a
        // free one.
        store.Setting(1, "EngageCRMEndpoint", null, "http://127.0.0.1:" + crm.Port + "/api/v1");
        store.Setting(null, "EngageCRMTenantId", null, "tenant");
        store.Setting(null, "EngageCRMClientId", null, "client");
        store.Setting(null, "EngageCRMClientSecret", null, "secret");
        store.Setting(null, "EngageCRMApplicationId", null, "app");
        store.Setting(null, "EngageCRMSharedSecret", null, "shared");
        store.Setting(1, "EngageCRMAccountNumber", null, "STORE-0001");
        // Rules 1 to 3 belong to card type 1, with point thresholds of 0, 500 and 1000 and
        // discounts of 5, 15 and 40. Rule 4 is of type 2 and must never be returned for the type 1
        // cards recorded here.
        store.Sql("INSERT INTO FidelityRedemptionRules VALUES (1, 1, '5 EUR', 0, 5), (2, 1, '15 EUR', 500, 15), (3, 1, '40 EUR', 1000, 40), (4, 2, 'other type', 0, 1)");
    }

    public void Dispose()
    {
        crm.Dispose();
        store.Dispose();
    }

    EngageCRMFidelityEngine Engine()
    {
        // These are statics shared by every engine, so they are set before each construction.
        FidelityDefaults.RemoteConnectionString = store.ConnectionString;
        FidelityDefaults.StoreId = 1;
        FidelityDefaults.CashRegister = 3;
        return new EngageCRMFidelityEngine();
    }

    FidelityResponse Enrol(EngageCRMFidelityEngine engine, string lastName = "Bianchi")
    {
        // Gender 2 comes back as F in the contact info.
        return engine.GetVirtualCard(new EnrollRequest { firstName = "Anna", lastName = lastName, email = "anna@example.com", gender = 2, city = "Milano" });
    }

    void Record(string barcode, string externalCode, int cardType = 1)
    {
        Guid contactId = Guid.NewGuid();
        store.Sql("INSERT INTO Contacts (ContactId, ExternalCode) VALUES (@p0, @p1)", contactId, externalCode);
        store.Sql("INSERT INTO FidelityCards (ContactId, FidelityCardTypeId, CardBarcode, IsEnabled) VALUES (@p0, @p1, @p2, 1)", contactId, cardType, barcode);
    }

    [Fact]
    public void EnrolsAVirtualCardThroughTheCrm()
    {
        FidelityResponse card = Enrol(Engine());

        JsonObject contact = crm.Contacts.Values.Single();
        Assert.Equal((string)contact["LoyaltyCardNumber"], card.CardNumber);
        Assert.Equal("STORE-0001", (string)contact["AccountNumber"]);
        Assert.Equal(Guid.Parse((string)contact["ContactId"]), card.contactInfo.ContactId);
        Assert.Equal((string)contact["ContactId"], card.contactInfo.ExternalCode);
        Assert.Equal(("Anna", "Bianchi", "F", "Milano"), (card.contactInfo.FirstName, card.contactInfo.LastName, card.contactInfo.Gender, card.contactInfo.City));
        Assert.Equal(0, card.CardInfo.AvailablePointsAmount);
        // Expiry is one year from enrolment, checked to within a minute.
        Assert.InRange(card.CardInfo.ExpireDate.Value, DateTime.Now.AddYears(1).AddMinutes(-1), DateTime.Now.AddYears(1));
    }

    [Fact]
    public void CardInfoFollowsTheBarcodeToTheCrmContact()
    {
        var engine = Engine();
        FidelityResponse card = Enrol(engine);
        Record(card.CardNumber, card.contactInfo.ExternalCode);

        FidelityResponse info = engine.GetCardInfo(card.CardNumber);
        Assert.Equal(card.CardNumber, info.CardNumber);
        Assert.Equal(0, info.CardInfo.TotalPointsAmount);
        Assert.Equal(card.CardInfo.ExpireDate, info.CardInfo.ExpireDate);
    }

    [Fact]
    public void RedemptionRulesOfTheCardTypeReachedWithThePointsLeft()
    {
        var engine = Engine();
        Record("00105814", Guid.NewGuid().ToString());

        // With 700 points and 100 used, 600 remain, which reaches the 0 and 500 rules. With 201
        // used, only 499 remain, so only rule 1 is returned. The true flag returns every rule of
        // the card type, including rule 3, even with 0 points.
        Assert.Equal(new[] { 1, 2 }, engine.GetFidelityRedemptionRules("00105814", 700, 100, false).Select(r => r.FidelityRedemptionRuleId));
        Assert.Equal(new[] { 1 }, engine.GetFidelityRedemptionRules("00105814", 700, 201, false).Select(r => r.FidelityRedemptionRuleId));
        var all = engine.GetFidelityRedemptionRules("00105814", 0, null, true);
        Assert.Equal(new[] { 1, 2, 3 }, all.Select(r => r.FidelityRedemptionRuleId));
        Assert.Equal(40m, all[2].DiscountValue);
    }

    [Fact]
    public void SettingsAreReadFromTheStoreAndMissingOnesStoredWithTheirDefault()
    {
        // A global endpoint that leads nowhere loses against the store's own.
        store.Setting(null, "EngageCRMEndpoint", null, "http://127.0.0.1:1/api/v1");
        Enrol(Engine());
        Assert.Single(crm.Contacts);
        // The missing EngageCRMEnvironment setting was inserted for store 1 with its default of
        // <client-id>.
        Assert.Equal("<client-id>", store.Sql("SELECT ParameterValue FROM StoreSetup WHERE StoreId = 1 AND ParameterName = 'EngageCRMEnvironment'"));
    }

    [Fact]
    public void EnrolmentStopsWhenTheStoreOrTheCrmFails()
    {
        var engine = Engine();
        // With the store database unreachable, enrolment stops before the CRM is asked.
        engine.RemoteConnectionString = StoreDatabase.Offline();
        Assert.Equal("Store is offline. Cannot register contact.", Assert.Throws<Exception>(() => Enrol(engine)).Message);

        // A wrong client secret fails when the card number is requested, and the secret is put
        // back before the next case.
        store.Sql("UPDATE StoreSetup SET ParameterValue = 'wrong' WHERE ParameterName = 'EngageCRMClientSecret'");
        Assert.Equal("Failed to generate loyalty card number. CRM system returned the following error: Invalid credentials",
            Assert.Throws<Exception>(() => Enrol(Engine())).Message);

        store.Sql("UPDATE StoreSetup SET ParameterValue = 'secret' WHERE ParameterName = 'EngageCRMClientSecret'");
        Assert.Equal("Failed to register contact. CRM system returned the following error: LastName is required",
            Assert.Throws<Exception>(() => Enrol(Engine(), lastName: "")).Message);

        store.Sql("DELETE FROM StoreSetup WHERE ParameterName = 'EngageCRMAccountNumber'");
        Assert.Equal("Store external code not configured (EngageCRMAccountNumber StoreSetup parameter)",
            Assert.Throws<Exception>(() => Enrol(Engine())).Message);

        // An unreachable endpoint is wrapped with its cause, and no contact is created in the CRM.
        store.Sql("UPDATE StoreSetup SET ParameterValue = @p0 WHERE ParameterName = 'EngageCRMEndpoint'", "http://127.0.0.1:1/api/v1");
        var error = Assert.Throws<Exception>(() => Enrol(Engine()));
        Assert.Equal("CRM service not responding. Generating loyalty number blocked.", error.Message);
        Assert.NotNull(error.InnerException);
        Assert.Empty(crm.Contacts);
    }

    [Fact]
    public void CardInfoRefusesUnknownBarcodesAndContacts()
    {
        var engine = Engine();
        Assert.StartsWith("Cannot load contact, the fidelity card barcode was not found in IPOS",
            Assert.Throws<Exception>(() => engine.GetCardInfo("99999999")).Message);

        // A barcode that is recorded locally can still fail this lookup, as short does with its
        // non-GUID external code. A recorded GUID that the CRM does not know gives the CRM's own
        // error instead.
        Record("short", "12345");
        Assert.StartsWith("Cannot load contact, the fidelity card barcode was not found", Assert.Throws<Exception>(() => engine.GetCardInfo("short")).Message);

        Record("00000001", Guid.NewGuid().ToString());
        Assert.Equal("Cannot load contact, the CRM system returned error: Contact not found", Assert.Throws<Exception>(() => engine.GetCardInfo("00000001")).Message);
    }

    [Fact]
    public void PointsComeFromTheRichestCardAndExpiryFromTheSoonestActiveOne()
    {
        string contactId = Guid.NewGuid().ToString();
        DateTime now = DateTime.Now;
        // Points come from the card with the most, 900, even though it has expired. For expiry,
        // only cards active now count: the 900 card expired yesterday and the 5 card is enabled
        // only tomorrow. Of the two left, the card with no enable date expires first, in two
        // months.
        Func<int, DateTime?, DateTime, JsonObject> card = (points, enabled, expires) =>
            new JsonObject { ["PointsBalance"] = points, ["EnableDate"] = enabled, ["ExpireDate"] = expires };
        crm.Contacts[contactId] = new JsonObject
        {
            ["ContactId"] = contactId,
            ["LoyaltyCardNumber"] = "00105814",
            ["LoyaltyCards"] = new JsonArray(
                card(120, now.AddYears(-1), now.AddYears(1)),
                card(300, null, now.AddMonths(2)),
                card(900, now.AddYears(-2), now.AddDays(-1)),
                card(5, now.AddDays(1), now.AddDays(20)))
        };
        Record("00105814", contactId);

        FidelityResponse info = Engine().GetCardInfo("00105814");
        Assert.Equal(900, info.CardInfo.AvailablePointsAmount);
        Assert.Equal(now.AddMonths(2), info.CardInfo.ExpireDate);
    }
}
