/*
 * Sends JSON POST requests to the CRM and reads typed responses derived from EngageResponse. One
 * shared client is kept per set of settings. GetInstance compares the seven values joined with
 * newlines, and whenever any of them differs it builds a new client with its own HttpClient and
 * default headers. Each public call goes through Post, which blocks on the HTTP call and turns an
 * empty, null or unparsable body into a default response. Post also fills ErrorMessage when the
 * call is not successful.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using PromoEngine.Fidelity.Models.Engage;

namespace PromoEngine.ApiClient
{
    /// <summary>
    /// HTTP client of the Engage CRM: JSON posted to routes under the base URL, each request carrying
    /// the tenant, client and application credentials. A transport failure throws; a refusal comes
    /// back with IsSuccessful false and the CRM's message.
    /// </summary>
    public class EngageCRMApiClient
    {
        private static readonly object sync = new object();
        private static EngageCRMApiClient instance;
        private static readonly JsonSerializerOptions jsonOptions = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        private readonly HttpClient httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private readonly string settings;
        private readonly string baseUrl;

        private EngageCRMApiClient(string environment, string tenantId, string clientId, string clientSecret, string baseUrl, string applicationId, string sharedSecret)
        {
            // Trailing slashes are removed so that routes, which start with '/', join with exactly
            // one slash. For example, a base ending in "/api/" plus "/contacts" gives
            // "/api/contacts".
            this.baseUrl = (baseUrl ?? "").TrimEnd('/');
            // The comparison key uses the raw baseUrl, so a base with a trailing slash and one
            // without count as different settings.
            settings = string.Join("\n", environment, tenantId, clientId, clientSecret, baseUrl, applicationId, sharedSecret);
            // Basic authentication: the UTF-8 bytes of clientId:clientSecret, Base64 encoded.
            httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(clientId + ":" + clientSecret)));
            // A null setting is sent as an empty header value.
            httpClient.DefaultRequestHeaders.Add("X-Environment", environment ?? "");
            httpClient.DefaultRequestHeaders.Add("X-Tenant-Id", tenantId ?? "");
            httpClient.DefaultRequestHeaders.Add("X-Application-Id", applicationId ?? "");
            httpClient.DefaultRequestHeaders.Add("X-Shared-Secret", sharedSecret ?? "");
        }

        /// <summary>
        /// Keeps one client; a call with other settings replaces it.
        /// </summary>
        public static EngageCRMApiClient GetInstance(string environment, string tenantId, string clientId, string clientSecret, string baseUrl, string applicationId, string sharedSecret)
        {
            // The lock stops concurrent callers from building two clients at once. A caller still
            // holding an older instance keeps using it after a replacement.
            lock (sync)
            {
                if (instance == null || instance.settings != string.Join("\n", environment, tenantId, clientId, clientSecret, baseUrl, applicationId, sharedSecret))
                    instance = new EngageCRMApiClient(environment, tenantId, clientId, clientSecret, baseUrl, applicationId, sharedSecret);
                return instance;
            }
        }

        public LoyaltyResponse GenerateNewLoyaltyNumber()
        {
            return Post<LoyaltyResponse>("/loyalty-numbers", new { });
        }

        public GetDradarenContactResponse RegisterContact(object contact)
        {
            return Post<GetDradarenContactResponse>("/contacts", contact);
        }

        public GetDradarenContactResponse GetCardInfo(object payload)
        {
            return Post<GetDradarenContactResponse>("/contacts/search", payload);
        }

        private T Post<T>(string route, object payload) where T : EngageResponse, new()
        {
            // Serialized with default options, so property names go out exactly as declared on the
            // payload's type, including lower-case ones.
            StringContent content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            using (HttpResponseMessage response = httpClient.PostAsync(baseUrl + route, content).GetAwaiter().GetResult())
            {
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                T result;
                // A body of "null" deserializes to null, and an empty or invalid body throws
                // JsonException. Both cases yield a default T.
                try { result = JsonSerializer.Deserialize<T>(body, jsonOptions) ?? new T(); }
                catch (JsonException) { result = new T(); }
                // Success needs both a 2xx status and a body that itself reports success.
                result.IsSuccessful = response.IsSuccessStatusCode && result.IsSuccessful;
                if (!result.IsSuccessful && string.IsNullOrEmpty(result.ErrorMessage))
                    result.ErrorMessage = (int)response.StatusCode + " " + response.ReasonPhrase + ": " + body;
                return result;
            }
        }
    }
}
