/*
 * Connects the store's fidelity layer to an external loyalty CRM through an EngageCRMApiClient,
 * whose settings are read per store and cash register when the engine is built. GetVirtualCard
 * enrolls a member: it checks that the store database opens, asks the CRM for loyalty numbers
 * until one is absent from the local FidelityCards table, reads the store's account number,
 * registers the contact and maps the reply into a FidelityResponse. GetCardInfo resolves a card
 * barcode to the contact's ExternalCode in the local database and fetches the balance and expiry
 * from the CRM. Both methods pick the points and the expiry date from the CRM card list by the
 * same rules.
 */
using PromoEngine.ApiClient;
using PromoEngine.Fidelity.Models.Engage;
using PromoEngine.Log;
using System;
using System.Collections.Generic;
using System.Linq;
using static PromoEngine.Fidelity.FidelityInterfaces;

namespace PromoEngine.Fidelity
{
    public class EngageCRMFidelityEngine : FidelityEngine, IVirtualCard
    {
        /// <summary>
        /// Card type code this engine reports through the base FidelityEngine.
        /// </summary>
        protected override string CardType => "ENG";

        /// <summary>
        /// Takes the remote connection string, store and register from the static FidelityDefaults,
        /// so those must be set before this constructor runs.
        /// </summary>
        public EngageCRMFidelityEngine():this(FidelityDefaults.RemoteConnectionString, FidelityDefaults.StoreId, FidelityDefaults.CashRegister)
        { }
        public EngageCRMFidelityEngine(string connectionString, int storeId, int cashRegister)
        {
            StoreId = storeId;
            CashRegister = cashRegister;
            RemoteConnectionString = connectionString;

            // All seven CRM settings are read only here, so a changed setting reaches an engine
            // only when a new engine is constructed.
            environment = StoreSettings.GetSettingFromDataBase(connectionString, storeId, cashRegister, "EngageCRMEnvironment", null, "", "<client-id>", true);
            tenant_id = StoreSettings.GetSettingFromDataBase(connectionString, storeId, cashRegister, "EngageCRMTenantId", null, "", "tenant.example", true);
            client_id = StoreSettings.GetSettingFromDataBase(connectionString, storeId, cashRegister, "EngageCRMClientId", null, "", "<client-id>", true);
            client_secret = StoreSettings.GetSettingFromDataBase(connectionString, storeId, cashRegister, "EngageCRMClientSecret", null, "", "<client-secret>", true);
            baseUrl = StoreSettings.GetSettingFromDataBase(connectionString, storeId, cashRegister, "EngageCRMEndpoint", null, "", "https://loyalty-api.example/api/v1", true);
            dradaren_applicationid = StoreSettings.GetSettingFromDataBase(connectionString, storeId, cashRegister, "EngageCRMApplicationId", null, "", "<application-id>", true);
            dradaren_sharedsecret = StoreSettings.GetSettingFromDataBase(connectionString, storeId, cashRegister, "EngageCRMSharedSecret", null, "", "<shared-secret>", true);

            // The single client used by both GetVirtualCard and GetCardInfo, built from the
            // settings just read.
            _apiClient = EngageCRMApiClient.GetInstance(environment, tenant_id, client_id, client_secret, baseUrl, dradaren_applicationid, dradaren_sharedsecret);
        }

        public override FidelityResponse GetContact(string barcode)
        {
            throw new NotImplementedException();
        }

        public override FidelityResponse AddPoints(ShoppingCart shoppingCart, int extraPoints, DateTime? pointsBlockedUntil, decimal pointsMultiplier = 1.0M)
        {
            throw new NotImplementedException();
        }

        public override FidelityResponse AddPoints(string barcode, int points)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Passes every argument unchanged to the base implementation.
        /// </summary>
        public override List<RedemptionRule> GetFidelityRedemptionRules(string barcode, int points, int? usedPoints, bool getRulesNotReached)
        {
            return base.GetFidelityRedemptionRules(barcode, points, usedPoints, getRulesNotReached);
        }

        public override FidelityResponse ProcessPromotionEvent(ShoppingCart shoppingCart, int pointsAmount)
        {
            throw new NotImplementedException();
        }

        public override FidelityResponse ReverseRedemption(int redemptionNumber, DateTime redemptionDateTime)
        {
            throw new NotImplementedException();
        }

        public override FidelityResponse RedeemPoints(string authentication, int pointsAmount, decimal totalAmount, decimal totalVatValue, int transactionNumber, DateTime transactionDateTime, Guid? iposReceiptId)
        {
            throw new NotImplementedException();
        }

        public override FidelityResponse RefundPromotionEvent(ShoppingCart shoppingCart, int pointsAmount)
        {
            throw new NotImplementedException();
        }

        public override FidelityResponse RefundPurchaseEvent(ShoppingCart shoppingCart, int pointsAmount)
        {
            throw new NotImplementedException();
        }

        public override FidelityResponse ReverseCollectEvent(string cardNumber, int collectionNumber, DateTime collectionDateTime)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Order matters: the loyalty number is generated and checked for local uniqueness before
        /// the account number is read and the contact is registered, because the registration
        /// payload needs both values.
        /// </summary>
        public FidelityResponse GetVirtualCard(EnrollRequest request)
        {
            try
            {
                // The local database is checked first, so no number is requested from the CRM when
                // the store database cannot be opened.
                if (!IsStoreOnline(RemoteConnectionString)) throw new Exception("Store is offline. Cannot register contact.");
                LoyaltyResponse generatedNumberResponse = null;

                string existingCardBarcode = null;
                // Up to ten numbers are tried: if the first two generated numbers already exist in
                // FidelityCards and the third does not, the loop stops at i = 3; if all ten exist,
                // enrollment fails.
                int maxAttempts = 10;

                for (int i = 1; i <= maxAttempts; ++i)
                {
                    LogHandling.LogMessageToDisk("Starting loyalty number generation for contact: " + request.firstName + " " + request.lastName);
                    // A transport failure is wrapped with a CRM message and keeps the original
                    // exception as its inner exception.
                    try { generatedNumberResponse = _apiClient.GenerateNewLoyaltyNumber(); } catch (Exception ex) { throw new Exception("CRM service not responding. Generating loyalty number blocked.", ex); }

                    // An unsuccessful reply or an empty number ends enrollment at once, without
                    // another attempt.
                    if (generatedNumberResponse.IsSuccessful == false || String.IsNullOrEmpty(generatedNumberResponse.Item)) throw new Exception("Failed to generate loyalty card number. CRM system returned the following error: " + generatedNumberResponse.ErrorMessage);

                    using (var connection = new System.Data.SqlClient.SqlConnection(RemoteConnectionString))
                    {
                        connection.Open();

                        // Exact match on the barcode; ExecuteScalar returns null when no row
                        // matches, so a null result means the number is free.
                        var query = @"SELECT TOP 1 CardBarcode FROM FidelityCards FC WHERE FC.CardBarcode = @CardBarcode";
                        var command = new System.Data.SqlClient.SqlCommand(query, connection);
                        command.Parameters.AddWithValue("@CardBarcode", generatedNumberResponse.Item);
                        existingCardBarcode = command.ExecuteScalar() as string;
                        connection.Close();
                    }

                    // The number used later is generatedNumberResponse.Item from the last attempt.
                    if (string.IsNullOrEmpty(existingCardBarcode)) { break; }
                    else if (i == maxAttempts) { throw new Exception(String.Format("Generated card number already exists after {0} attempts.", maxAttempts)); }
                }

                LogHandling.LogMessageToDisk("Loyalty card number generated successfully!");

                string externalCode = null;
                using (var connection = new System.Data.SqlClient.SqlConnection(RemoteConnectionString))
                {
                    connection.Open();

                    // The account number is a store-level setting: CashRegister is passed as a
                    // database null, and the value comes back in the output parameter @Result, up
                    // to 100 characters.
                    System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("GetStoreSetting", connection);
                    cmd.CommandType = System.Data.CommandType.StoredProcedure;

                    cmd.Parameters.AddWithValue("@StoreId", StoreId);
                    cmd.Parameters.AddWithValue("@CashRegister", System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@ParameterName", "EngageCRMAccountNumber");
                    cmd.Parameters.AddWithValue("@ParameterAttribute", System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@ParameterDescription", System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@DefaultValue", System.DBNull.Value);
                    cmd.Parameters.AddWithValue("@IsSystemSetting", 1);

                    var result = cmd.Parameters.Add("@Result", System.Data.SqlDbType.VarChar, 100);
                    result.Direction = System.Data.ParameterDirection.Output;

                    // The scalar result is discarded; only the output parameter is read.
                    cmd.ExecuteScalar();
                    // A store without the setting gets a database null, which stays null here.
                    externalCode = cmd.Parameters["@Result"].Value as string;
                    connection.Close();
                }

                // This check comes after number generation, so a missing setting stops enrollment
                // with a number already generated but never registered.
                if (externalCode == null) throw new Exception("Store external code not configured (EngageCRMAccountNumber StoreSetup parameter)");

                // Registration payload: the country is fixed to "ITA", the street name and number
                // are joined with a space, the points start at zero, and the consent flags are
                // renamed: profilingContent feeds AllowMarketAnalysis, sensitiveData feeds
                // AllowSmsConsent, thirdPartiesContent feeds AllowDataAnalysis and
                // marketingContent feeds AllowMktPromo.
                var newContact = new
                {
                    City = request.city,
                    CountryCode = "ITA",
                    Address = request.streetName + " " + request.streetNo,
                    PostalCode = request.postalCode,
                    Province = request.region,
                    FiscalCode = String.Empty,
                    BirthDate = request.birthDate,
                    AllowMarketAnalysis = request.profilingContent,
                    AllowSmsConsent = request.sensitiveData,
                    AllowDataAnalysis = request.thirdPartiesContent,
                    AllowMktPromo = request.marketingContent,
                    EmailAddress = request.email,
                    MobilePhone = request.mobile,
                    FirstName = request.firstName,
                    LastName = request.lastName,
                    GenderCode = request.gender,
                    DoNotEmail = false,
                    DoNotPhone = false,
                    DoNotSms = false,
                    AccountNumber = externalCode,
                    PointsBalance = 0,
                    LoyaltyCardNumber = generatedNumberResponse.Item,
                    Source = "LOYALTY",
                    IsEmployee = false
                };

                LogHandling.LogMessageToDisk("Starting contact registration.");
                GetDradarenContactResponse response;
                // Same wrapping as for number generation: a transport failure keeps its original
                // exception as the inner exception.
                try { response = _apiClient.RegisterContact(newContact); } catch (Exception ex) { throw new Exception("CRM service not responding. Registration blocked.", ex); }

                if (response.IsSuccessful == false) throw new Exception("Failed to register contact. CRM system returned the following error: " + response.ErrorMessage);

                LogHandling.LogMessageToDisk("Contact successfully registered in CRM!");

                // The card with the highest PointsBalance supplies the points; with no cards the
                // balance is reported as 0.
                LoyaltyCard card = response.Item.LoyaltyCards.ToList().OrderByDescending(x => x.PointsBalance).FirstOrDefault();
                // A card counts only if it is enabled (EnableDate null or past) and not yet
                // expired. Of two such cards expiring next month and next year, next month is
                // chosen, and the result may be a different card than the one above.
                LoyaltyCard cardWithExpireDate = response.Item.LoyaltyCards.ToList().Where(x => ((x.EnableDate == null || x.EnableDate <= DateTime.Now) && x.ExpireDate > DateTime.Now)).OrderBy(x => x.ExpireDate).FirstOrDefault();
                var expireDate = cardWithExpireDate?.ExpireDate;

                // Available and total points are both that single balance, blocked points are 0
                // and the status is always Active. Gender code 1 maps to "M", 2 to "F" and any
                // other value to null. Guid.Parse throws if the CRM ContactId is not a GUID, and
                // the catch below reports that failure. ExternalCode carries the ContactId text,
                // the same kind of value GetCardInfo sends back to the CRM.
                return new FidelityResponse()
                {
                    CardInfo = new CardInfo
                    {
                        AvailablePointsAmount = (int)(card != null ? card.PointsBalance.Value : 0),
                        TotalPointsAmount = (int)(card != null ? card.PointsBalance.Value : 0),
                        BlockedPointsAmount = 0,
                        CardStatus = CardStatus.Active,
                        ExpireDate = expireDate,
                    },
                    CardNumber = response.Item.LoyaltyCardNumber,
                    MemberInfo = new MemberInfo(),
                    contactInfo = new Contact()
                    {
                        ContactId = Guid.Parse(response.Item.ContactId),
                        FirstName = response.Item.FirstName,
                        LastName = response.Item.LastName,
                        Email = response.Item.EmailAddress,
                        Tel = response.Item.Telephone,
                        StreetName = response.Item.Address,
                        City = response.Item.City,
                        PostalCode = response.Item.PostalCode,
                        RegionCode = response.Item.Province,
                        Gender = response.Item.GenderCode == 1 ? "M" : response.Item.GenderCode == 2 ? "F" : null,
                        ExternalCode = response.Item.ContactId,
                        BirthDate = response.Item.BirthDate,
                        AuthMarketingNotifications = response.Item.AllowMktPromo,
                        AuthMarketingAnalysis = response.Item.AllowMarketAnalysis,
                        AuthSensitiveData = response.Item.AllowSmsConsent,
                        AuthThirdPartyAnalysis = response.Item.AllowDataAnalysis,
                        PrivacySignTime = response.Item.PrivacyApprovalDate,
                    }
                };
            }
            catch (Exception ex)
            {
                // Every failure leaves as a plain Exception that carries the caught message and
                // the caught exception's inner exception.
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Returns true only when a connection opens. Any exception is logged and turned into
        /// false, and the using block closes the connection in both cases.
        /// </summary>
        bool IsStoreOnline(string connectionString)
        {
            try
            {
                using (var connection = new System.Data.SqlClient.SqlConnection(connectionString))
                {
                    connection.Open();
                    return true;
                }

            }
            catch (Exception ex)
            {
                LogHandling.LogMessageToDisk("Store offline: " + ex.Message);
                return false;
            }
        }

        public override FidelityResponse GetLoyaltyContact(Contact contact)
        {
            throw new Exception("GetLoyaltyContact is not implemented for EngageCRM fidelity engine");
        }

        // It receives a card number as a string, for example: "00105814"
        // We should find the ContactId which is a Guid in Engage CRM which belongs to this card
        // ContactId is stored in POS database
        // Once found, we must return a FidelityResponse
        public override FidelityResponse GetCardInfo(string barcode)
        {
            // The card barcode is resolved locally to the CRM contact id, and only that id is sent
            // to the CRM.
            try
            {
                string contactId;

                using (var connection = new System.Data.SqlClient.SqlConnection(RemoteConnectionString))
                {
                    connection.Open();

                    // Joins FidelityCards to Contacts on ContactId; TOP 1 keeps one row if a
                    // barcode matches several, and ExecuteScalar gives null when none matches.
                    var query = @"SELECT TOP 1 ExternalCode FROM Contacts C JOIN FidelityCards FC ON FC.ContactId = C.ContactId WHERE FC.CardBarcode = @Barcode";
                    var command = new System.Data.SqlClient.SqlCommand(query, connection);
                    command.Parameters.AddWithValue("@Barcode", barcode);
                    contactId = command.ExecuteScalar() as string;
                    connection.Close();
                }

                // Also rejects codes shorter than 30 characters: an 8-character ExternalCode fails
                // here, while a 36-character GUID string passes.
                if (contactId == null || contactId.Length < 30) throw new Exception("Cannot load contact, the fidelity card barcode was not found in IPOS, or the Contact.ExternalCode is not present");

                var payload = new { ContactId = contactId };

                GetDradarenContactResponse restResponse = _apiClient.GetCardInfo(payload);

                // Unlike GetVirtualCard, transport exceptions from the client are not wrapped
                // here; they reach the catch below directly.
                if (restResponse.IsSuccessful == false) throw new Exception("Cannot load contact, the CRM system returned error: " + restResponse.ErrorMessage);

                // Same selection rules as in GetVirtualCard: the highest balance supplies the
                // points, and the earliest-expiring active card supplies the expiry date.
                LoyaltyCard card = restResponse.Item.LoyaltyCards.ToList().OrderByDescending(x => x.PointsBalance).FirstOrDefault();

                LoyaltyCard cardWithExpireDate = restResponse.Item.LoyaltyCards.ToList().Where(x => ((x.EnableDate == null || x.EnableDate <= DateTime.Now) && x.ExpireDate > DateTime.Now)).OrderBy(x=>x.ExpireDate).FirstOrDefault();
                var expireDate = cardWithExpireDate?.ExpireDate;

                // Only the card data and card number are returned; no contactInfo is filled here.
                return new FidelityResponse()
                {
                    CardInfo = new CardInfo
                    {
                        AvailablePointsAmount = (int)(card != null? card.PointsBalance.Value : 0),
                        TotalPointsAmount = (int)(card != null ? card.PointsBalance.Value : 0),
                        BlockedPointsAmount = 0,
                        CardStatus = CardStatus.Active,
                        ExpireDate = expireDate,
                    },
                    CardNumber = restResponse.Item.LoyaltyCardNumber,
                    MemberInfo = new MemberInfo()
                };
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Set once in the constructor and shared by every call on this engine.
        /// </summary>
        readonly EngageCRMApiClient _apiClient;

        /// <summary>
        /// These settings are used only in the constructor to build the API client.
        /// </summary>
        string environment;
        string tenant_id;
        string client_id;
        string client_secret;
        string baseUrl;
        string dradaren_applicationid;
        string dradaren_sharedsecret;
    }
}
