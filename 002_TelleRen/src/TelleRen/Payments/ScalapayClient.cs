/*
 * Wraps the Scalapay in-store REST API for a point-of-sale. It builds JSON bodies for barcode
 * orders, pay-by-link orders, voids and refunds, and sends them with one HttpClient that carries a
 * bearer API key. The constructor must run ReadSettings before building the HttpClient, because
 * the base address comes from settings. Async calls go through PostAsync and ReadResponseAsync,
 * while the refund takes a blocking path through PostSync and ReadResponseSync that mirrors them.
 * Those readers turn every non-success status into an HttpRequestException carrying the body.
 * TestInstoreConfiguration instead maps statuses to a result object, and all amounts are sent as
 * EUR strings with two decimals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelleRen.Payments
{
    /// <summary>
    /// Each instance owns one HttpClient, so its base address, timeout and Authorization header
    /// stay fixed for the instance's lifetime.
    /// </summary>
    public class ScalapayClient
    {
        /// <summary>
        /// Set as the HttpClient Timeout, so a request that runs longer is cancelled by HttpClient
        /// even when the caller's token never fires.
        /// </summary>
        private static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Filled by ReadSettings and passed to new Uri in the constructor, so it must be an
        /// absolute URI or construction throws.
        /// </summary>
        private string BaseUrl;
        /// <summary>
        /// Loaded from settings and possibly replaced by the constructor argument; it goes into
        /// barcode orders and into the void and refund request ids.
        /// </summary>
        private string StoreToken;

        /// <summary>
        /// Settings are read first so that a non-blank storeToken argument, trimmed, overrides the
        /// stored value; a null or blank argument keeps what was read. apiKey goes into the Bearer
        /// header as given.
        /// </summary>
        public ScalapayClient(string apiKey, string storeToken = null)
        {

            //get baseurl and storetoken from config
            ReadSettings();

            //if storetoken is not null , then overwrite the value
            if (!string.IsNullOrWhiteSpace(storeToken))
                StoreToken = storeToken.Trim();

            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl),
                Timeout = DefaultRequestTimeout
            };

            _httpClient.DefaultRequestHeaders.Authorization =
                new AuthenticationHeaderValue("Bearer", apiKey);
        }
        /// <summary>
        /// Overwrites both BaseUrl and StoreToken every time it runs, reading each from the
        /// settings store under the Scalapay group with a description and a default value.
        /// </summary>
        private void ReadSettings()
        {
            BaseUrl = SettingsHelper.GetSettingFromDataBase(
            "Scalapay",
            "HttpAddress",
            "Base URL of the Scalapay API.",
            "https://integration.api.scalapay.com",
            true);

            StoreToken = SettingsHelper.GetSettingFromDataBase(
            "Scalapay",
            "StoreToken",
            "Specifies the store token that used for create order to Scalapay.",
            "YOUR_STORE_TOKEN",
            true);
        }

        /// <summary>
        /// Posts a barcode in-store order for the whole amount, with documentNumber as
        /// merchantReference. The operator id comes from the items' Cashier fields, and a null
        /// items list still yields an empty items array. Returns the deserialized response, or null
        /// when a success response has an empty body.
        /// </summary>
        public async Task<ScalapayOrderResponse> CreateBarcodeOrder(
            string barcode,
            decimal amount,
            string documentNumber,
            List<ScalapayItem> items,
            CancellationToken cancellationToken = default)
        {
            // The anonymous object's property names become the JSON field names, so renaming one
            // changes what is sent.
            var request = new
            {
                totalAmount = new
                {
                    amount = FormatAmount(amount),
                    currency = "EUR"
                },
                barcode = barcode,
                storeToken = StoreToken,
                merchantOperatorId = GetMerchantOperatorId(items),
                items = CreateItemsPayload(items),
                merchantReference = documentNumber,
                plugins = CreatePluginDetails()
            };

            return await PostAsync<ScalapayOrderResponse>("/v1/instore/orders", request, cancellationToken);
        }

        /// <summary>
        /// Checks the API key by asking for the status of an order token that cannot exist and then
        /// classifying the HTTP status. Unlike the other calls it does not throw on an error
        /// status; it returns a result instead. The store token is only checked for being
        /// non-blank, so IsStoreTokenVerified is false on every path.
        /// </summary>
        public async Task<ScalapayConfigurationTestResult> TestInstoreConfiguration(
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(StoreToken))
                throw new ArgumentException("Store token is required.");

            // This read-only probe verifies the API key and base URL.
            var testOrderToken =
                   string.Format(
                    "IPOS-CONFIG-TEST-{0:yyyyMMddHHmmssfff}",
                    DateTime.UtcNow);

            // The probe token is built from a UTC timestamp down to milliseconds, so successive
            // probes use different tokens.
            var response =
                await _httpClient.GetAsync(
                    "/v1/instore/orders/" +
                    Uri.EscapeDataString(testOrderToken),
                    cancellationToken);

            // The body is read before any status check so that every branch below can return it in
            // ResponseBody.
            var responseJson = await response.Content.ReadAsStringAsync();

            var result = new ScalapayConfigurationTestResult
            {
                HttpStatusCode = (int)response.StatusCode,
                ResponseBody = responseJson
            };

            // A 2xx answer for a made-up token still shows the key was accepted.
            if (response.IsSuccessStatusCode)
            {
                result.IsSuccessful = true;
                result.IsApiKeyVerified = true;
                result.IsStoreTokenVerified = false;
                result.Message =  "Scalapay API key was accepted by the instore order-status endpoint. " +
                    "StoreToken is present locally, but the documented status endpoint validates an order token, not the StoreToken.";

                return result;
            }

            // Lowercased once so the substring checks below ignore case; a null body becomes empty
            // and matches none of them.
            var normalizedResponse =
                (responseJson ?? string.Empty).ToLowerInvariant();

            // 401 and 403 are the only statuses reported as a rejected key.
            if (response.StatusCode ==
                System.Net.HttpStatusCode.Unauthorized ||
                response.StatusCode ==
                System.Net.HttpStatusCode.Forbidden)
            {
                result.IsSuccessful = false;
                result.IsApiKeyVerified = false;
                result.IsStoreTokenVerified = false;
                result.Message =
                    "Scalapay API key was rejected.";

                return result;
            }

            // 400 or 404 is the expected answer for an unknown token and means the request got
            // past authentication.
            if (response.StatusCode ==
                System.Net.HttpStatusCode.BadRequest ||
                response.StatusCode ==
                System.Net.HttpStatusCode.NotFound)
            {
                result.IsSuccessful = true;
                result.IsApiKeyVerified = true;
                result.IsStoreTokenVerified = false;

                result.Message =
                    "Scalapay API key was accepted and the order-status endpoint is reachable. StoreToken is present locally, but Scalapay rejected the deliberately invalid order token as expected; this endpoint does not independently validate StoreToken.";

                return result;
            }

            // Any other 4xx counts as reachable only when the body mentions one of these words;
            // for example a 422 whose body contains "Order" passes, while a 429 with an unrelated
            // body falls through.
            if ((int)response.StatusCode >= 400 &&
                (int)response.StatusCode < 500 &&
                (normalizedResponse.Contains("invalid_token") ||
                 normalizedResponse.Contains("not found") ||
                 normalizedResponse.Contains("order")))
            {
                result.IsSuccessful = true;
                result.IsApiKeyVerified = true;
                result.IsStoreTokenVerified = false;

                result.Message =
                    "Scalapay API key was accepted and the order-status endpoint is reachable. StoreToken is present locally, but the documented status endpoint validates an order token, not the StoreToken.";

                return result;
            }

            // Reached for 5xx and for any status not matched above; the key is still flagged as
            // verified because it was not refused with 401 or 403.
            result.IsSuccessful = false;
            result.IsApiKeyVerified = true;
            result.IsStoreTokenVerified = false;

            result.Message =
                "Scalapay configuration test returned an unexpected response.";

            return result;
        }

        /// <summary>
        /// Creates a pay-by-link order sent to the customer by email, SMS or both, and a contact
        /// with neither throws before any request. The approved channels follow exactly which
        /// fields are filled: email only gives ["email"], and both give ["email", "sms"].
        /// </summary>
        public async Task<ScalapayOrderResponse> CreatePayByLinkOrder(
            decimal amount,
            string documentNumber,
            List<ScalapayItem> items,
            ScalapayPaymentRequestContact contact,
            CancellationToken cancellationToken = default)
        {
            if (contact == null)
                throw new ArgumentNullException(nameof(contact));

            var hasEmail = !string.IsNullOrWhiteSpace(contact.EmailAddress);
            var hasPhone = !string.IsNullOrWhiteSpace(contact.PhoneNumber);

            if (!hasEmail && !hasPhone)
                throw new ArgumentException(
                    "Email or phone number is required to create a Scalapay payment request.",
                    nameof(contact));

            var channels = new List<string>();
            if (hasEmail)
                channels.Add("email");
            if (hasPhone)
                channels.Add("sms");

            // phoneNumber carries only the normalized country prefix and phoneDialNumber the
            // trimmed number. Null fields are dropped during serialization, so an email-only
            // contact sends no phone fields. A blank PreferredLanguage falls back to "italiano"
            // even when a caller cleared the class default.
            var request = new
            {
                totalAmount = new
                {
                    amount = FormatAmount(amount),
                    currency = "EUR"
                },
                merchantReference = documentNumber,
                channel = "link",
                items = CreateItemsPayload(items),
                consumer = new
                {
                    phoneNumber = hasPhone
                        ? NormalizePhoneCountryCode(contact.PhoneCountryCode)
                        : null,
                    phoneDialNumber = hasPhone
                        ? contact.PhoneNumber.Trim()
                        : null,
                    email = hasEmail
                        ? contact.EmailAddress.Trim()
                        : null,
                    preferredLanguage =
                        string.IsNullOrWhiteSpace(contact.PreferredLanguage)
                            ? "italiano"
                            : contact.PreferredLanguage.Trim(),
                    communicationChannelApproval = channels
                },
                plugins = CreatePluginDetails()
            };

            return await PostAsync<ScalapayOrderResponse>(
                "/v2/instore/paybylink/orders",
                request,
                cancellationToken);
        }

        /// <summary>
        /// Fetches an in-store order by token; escaping keeps characters such as "/" in the token
        /// from changing the path, and error statuses throw through ReadResponseAsync.
        /// </summary>
        public async Task<ScalapayOrderResponse> GetInstoreOrder(
            string token,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("Order token is required.", nameof(token));

            var response = await _httpClient.GetAsync(
                "/v1/instore/orders/" + Uri.EscapeDataString(token),
                cancellationToken);

            return await ReadResponseAsync<ScalapayOrderResponse>(response);
        }

        /// <summary>
        /// Voids a pay-by-link order; the response is deserialized and discarded, so success is
        /// signalled only by returning without an exception. A blank operatorId is sent as Default,
        /// and requestId joins the store token with a UTC timestamp down to milliseconds.
        /// </summary>
        public async Task VoidPayByLinkOrder(
            string token,
            string operatorId,
            CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException("Order token is required.", nameof(token));

            var request = new
            {
                merchantOperatorId = string.IsNullOrWhiteSpace(operatorId)
                    ? "Default"
                    : operatorId,
                requestId = $"{StoreToken}-{DateTime.UtcNow:yyyyMMddHHmmssfff}"
            };

            await PostAsync<ScalapayOrderResponse>(
                "/v2/instore/paybylink/orders/" + Uri.EscapeDataString(token) + "/void",
                request,
                cancellationToken);
        }

        /// <summary>
        /// Serializes with Newtonsoft, leaving out null properties, and posts UTF-8 JSON to a path
        /// resolved against BaseAddress. It then hands the response to ReadResponseAsync. Because
        /// every path passed in starts with "/", any path segment in BaseUrl is replaced rather
        /// than extended.
        /// </summary>
        private async Task<T> PostAsync<T>(
            string path,
            object request,
            CancellationToken cancellationToken = default)
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(
                 request,
                 Newtonsoft.Json.Formatting.Indented,
                 new Newtonsoft.Json.JsonSerializerSettings
                 {
                     NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore
                 });

            var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");

            var response = await _httpClient.PostAsync(path, content, cancellationToken);
            return await ReadResponseAsync<T>(response);
        }

        /// <summary>
        /// Writes the status and body to the console, then throws HttpRequestException with code,
        /// reason phrase and body for any non-2xx status. A 2xx with an empty or whitespace body
        /// returns default(T), which is null for the response classes. Any other body is
        /// deserialized into T.
        /// </summary>
        private static async Task<T> ReadResponseAsync<T>(HttpResponseMessage response)
        {
            var responseJson = await response.Content.ReadAsStringAsync();
            Console.WriteLine(response.StatusCode);
            Console.WriteLine(responseJson);

            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException(
                    $"Scalapay API error {(int)response.StatusCode} {response.ReasonPhrase}: {responseJson}");

            if (string.IsNullOrWhiteSpace(responseJson))
                return default(T);

            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(responseJson);
        }
        /// <summary>
        /// Refunds an in-store order synchronously, blocking the calling thread until the HTTP call
        /// completes. A blank token or a zero or negative amount throws before any request, and a
        /// blank operatorId is sent as Default. It returns true whenever it returns at all, since
        /// API failures surface as exceptions from PostSync.
        /// </summary>
        public bool RefundInstoreOrder(
       string token,
       decimal amount,
       string operatorId,
       CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentException(
                    "Order token is required.",
                    nameof(token));

            if (amount <= 0)
                throw new ArgumentException(
                    "Refund amount must be greater than zero.",
                    nameof(amount));

            if (string.IsNullOrWhiteSpace(operatorId))
                operatorId = "Default";

            // Serialized through the JsonProperty names of ScalapayRefundRequest, and the "N" GUID
            // format gives 32 hex digits without dashes.
            var request =
                new ScalapayRefundRequest
                {
                    // Each refund has a request id of its own, so that a second refund is not
                    // taken for a retry of the first.
                    RequestId = $"{StoreToken}-{Guid.NewGuid():N}",
                    MerchantOperatorId = operatorId,
                    RefundAmount =
                        new ScalapayRefundAmount
                        {
                            Amount =
                            FormatAmount(amount),

                            Currency = "EUR"
                        }
                };

            // Deserializing into object accepts any response body without a typed class; the
            // result is not used.
            this.PostSync<object>(
                "/v1/instore/orders/" +
                Uri.EscapeDataString(token) +
                "/refund",
                request,
                cancellationToken);

            return true;
        }

        /// <summary>
        /// Builds the same request as PostAsync but waits with GetAwaiter().GetResult(), which
        /// rethrows the original exception instead of wrapping it in an AggregateException.
        /// </summary>
        private T PostSync<T>(
            string path,
            object request,
            CancellationToken cancellationToken = default)
        {
            var json =
                Newtonsoft.Json.JsonConvert.SerializeObject(
                    request,
                    Newtonsoft.Json.Formatting.Indented,
                    new Newtonsoft.Json.JsonSerializerSettings
                    {
                        NullValueHandling =
                        Newtonsoft.Json.NullValueHandling.Ignore
                    });

            var content =
                new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

            var response =
                _httpClient.PostAsync(
                    path,
                    content,
                    cancellationToken)
                    .GetAwaiter()
                    .GetResult();

            return ReadResponseSync<T>(response);
        }

        /// <summary>
        /// Blocking twin of ReadResponseAsync with the same console output, error and empty-body
        /// rules, so a change to one belongs in both.
        /// </summary>
        private static T ReadResponseSync<T>(
            HttpResponseMessage response)
        {
            var responseJson =
                response.Content
                        .ReadAsStringAsync()
                        .GetAwaiter()
                        .GetResult();

            Console.WriteLine(response.StatusCode);

            Console.WriteLine(responseJson);

            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException(
                    $"Scalapay API error {(int)response.StatusCode} " +
                    response.ReasonPhrase +
                    ": " +
                    responseJson);
            }

            if (string.IsNullOrWhiteSpace(responseJson))
                return default(T);

            return
                Newtonsoft.Json.JsonConvert
                .DeserializeObject<T>(responseJson);
        }

        /// <summary>
        /// Always two decimals with the invariant culture, so the separator is a dot whatever the
        /// machine locale; for example 5 becomes "5.00" and 12.345 becomes "12.35".
        /// </summary>
        private static string FormatAmount(decimal amount)
        {
            return amount.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Takes the first non-blank Cashier in list order; a null list, an empty list or only
        /// blank cashiers give Default. The items themselves must not be null, since each one's
        /// Cashier is read.
        /// </summary>
        private static string GetMerchantOperatorId(List<ScalapayItem> items)
        {
            return items?.Select(x => x.Cashier).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x)) ?? "Default";
        }

        /// <summary>
        /// Maps each item to the API's item shape, and a null list gives an empty list so the JSON
        /// still has an items array. Price goes through FormatAmount alone, never multiplied by
        /// Quantity. Null fields such as a missing brand are dropped at serialization, but
        /// Subcategory defaults to an empty list and so is sent as [].
        /// </summary>
        private static List<object> CreateItemsPayload(List<ScalapayItem> items)
        {
            return (items ?? new List<ScalapayItem>())
                .Select(x => new
                {
                    gtin = x.Gtin,
                    quantity = x.Quantity,
                    price = new
                    {
                        amount = FormatAmount(x.Price),
                        currency = "EUR"
                    },
                    name = x.Name,
                    category = x.Category,
                    subcategory = x.Subcategory,
                    sku = x.Sku,
                    brand = x.Brand,
                    pageUrl = x.PageUrl,
                    imageUrl = x.ImageUrl
                })
                .Cast<object>()
                .ToList();
        }

        /// <summary>
        /// A blank code gives "+39"; otherwise the code is trimmed and a plus is added if missing,
        /// so " 39 " becomes "+39" and "+41" stays as is. No digit check is made.
        /// </summary>
        private static string NormalizePhoneCountryCode(string phoneCountryCode)
        {
            if (string.IsNullOrWhiteSpace(phoneCountryCode))
                return "+39";

            var value = phoneCountryCode.Trim();
            return value.StartsWith("+") ? value : "+" + value;
        }

        /// <summary>
        /// version and pluginVersion carry the same assembly version, and both are left out of the
        /// JSON when that version is null.
        /// </summary>
        private static object CreatePluginDetails()
        {
            var applicationVersion = GetApplicationVersion();

            return new
            {
                name = "IPos",
                version = applicationVersion,
                pluginVersion = applicationVersion
            };
        }

        /// <summary>
        /// Uses the entry assembly, falling back to the executing one when there is none, and
        /// returns null on any failure so a version lookup never stops an order.
        /// </summary>
        private static string GetApplicationVersion()
        {
            try
            {
                var assembly = System.Reflection.Assembly.GetEntryAssembly() ??
                               System.Reflection.Assembly.GetExecutingAssembly();
                return assembly.GetName().Version?.ToString();
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>
    /// Response shape for order creation and lookup; JsonProperty fixes the JSON keys, and fields
    /// missing from a response stay null.
    /// </summary>
    public class ScalapayOrderResponse
    {
        [Newtonsoft.Json.JsonProperty("requestId")]
        public string RequestId { get; set; }

        [Newtonsoft.Json.JsonProperty("token")]
        public string Token { get; set; }

        [Newtonsoft.Json.JsonProperty("status")]
        public string Status { get; set; }

        [Newtonsoft.Json.JsonProperty("checkoutUrl")]
        public string CheckoutUrl { get; set; }

        [Newtonsoft.Json.JsonProperty("expires")]
        public DateTime? Expires { get; set; }

        [Newtonsoft.Json.JsonProperty("merchantReference")]
        public string MerchantReference { get; set; }

        [Newtonsoft.Json.JsonProperty("lastEligibilityFeedback")]
        public string LastEligibilityFeedback { get; set; }
    }

    /// <summary>
    /// Input for CreatePayByLinkOrder: at least one of EmailAddress and PhoneNumber must be
    /// non-blank, and PhoneCountryCode is only read when PhoneNumber is set.
    /// </summary>
    public class ScalapayPaymentRequestContact
    {
        public string EmailAddress { get; set; }
        public string PhoneCountryCode { get; set; }
        public string PhoneNumber { get; set; }
        public string PreferredLanguage { get; set; } = "italiano";
    }

    /// <summary>
    /// Filled only by TestInstoreConfiguration; HttpStatusCode and ResponseBody are raw copies of
    /// the probe response.
    /// </summary>
    public class ScalapayConfigurationTestResult
    {
        public bool IsSuccessful { get; set; }

        public bool IsApiKeyVerified { get; set; }

        public bool IsStoreTokenVerified { get; set; }

        public int HttpStatusCode { get; set; }

        public string Message { get; set; }

        public string ResponseBody { get; set; }
    }

    /// <summary>
    /// Line item for order payloads; Cashier is never sent per item and is only read to choose the
    /// order's operator id.
    /// </summary>
    public class ScalapayItem
    {
        public string Gtin { get; set; }
        public decimal Quantity { get; set; }
        public decimal Price { get; set; }
        public string Name { get; set; }
        public string Category { get; set; }
        public List<string> Subcategory { get; set; } = new List<string>();
        public string Sku { get; set; }
        public string Brand { get; set; }
        public string PageUrl { get; set; }
        public string ImageUrl { get; set; }
        public string Cashier { get; set; }
    }
    /// <summary>
    /// Refund body built as a named class; JsonProperty keeps the camelCase keys the anonymous
    /// request objects get from their property names.
    /// </summary>
    public class ScalapayRefundRequest
    {
        [Newtonsoft.Json.JsonProperty("requestId")]
        public string RequestId { get; set; }

        [Newtonsoft.Json.JsonProperty("merchantOperatorId")]
        public string MerchantOperatorId { get; set; }

        [Newtonsoft.Json.JsonProperty("refundAmount")]
        public ScalapayRefundAmount RefundAmount { get; set; }
    }

    /// <summary>
    /// Amount holds a string already formatted by FormatAmount, so the JSON carries it quoted.
    /// </summary>
    public class ScalapayRefundAmount
    {
        [Newtonsoft.Json.JsonProperty("amount")]
        public string Amount { get; set; }

        [Newtonsoft.Json.JsonProperty("currency")]
        public string Currency { get; set; }
    }
}
