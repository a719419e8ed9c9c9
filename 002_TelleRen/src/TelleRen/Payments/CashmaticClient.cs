/*
 * Drives a payment device over its HTTPS JSON API. The base URI is read once from a database
 * setting at construction. Every call goes through Post or Get, which send the held token as the
 * Authorization header and turn any failure into null. RenewOrLogin keeps that token current and
 * must run before device calls. ExchangeAmount chains it with StartPayment, polls
 * ActiveTransaction until the device is idle, then returns LastTransaction. The token field is the
 * only state shared between calls.
 */
using Newtonsoft.Json;
using RestSharp;
using System;
using System.Net;

namespace TelleRen.Payments
{
    public class CashmaticClient
    {
        /// <summary>
        /// Credentials go into both the RenewToken and Login bodies through JsonConvert.ToString,
        /// which quotes and escapes them, so quotes in a password still yield valid JSON.
        /// </summary>
        private readonly string username;
        private readonly string password;

        /// <summary>
        /// Sent as the raw Authorization value; null until RenewOrLogin first succeeds, and left
        /// unchanged when both renew and login fail.
        /// </summary>
        private string bearerToken { get; set; }

        /// <summary>
        /// Base URI ending in /api; routes such as /user/Login are appended to it as plain strings.
        /// </summary>
        public Uri cashmaticEndpointUri;

        public CashmaticClient(string username, string password)
        {
            this.username = username;
            this.password = password;
            cashmaticEndpointUri = GetCashmaticUri();
        }

        private static Uri GetCashmaticUri()
        {
            string cashmaticSetting = SettingsHelper.GetSettingFromDataBase(
                "CSMEndpoint",
                "CSMTUri",
                "Specifies the uri link used by the Cashmatic service",
                "https://127.0.0.1:50301",
                true);

            try
            {
                return new Uri(cashmaticSetting + "/api");
            }
            catch (Exception ex)
            {
                throw new SatispayNotConfiguredException(ex.Message);
            }
        }

        /// <summary>
        /// Tries RenewToken first and falls back to Login; a reply counts as success only when its
        /// code is "0". A null reply from an HTTP failure also takes the fallback. Nothing is
        /// thrown when both fail, so later calls go out with the old or null token.
        /// </summary>
        public void RenewOrLogin()
        {
            var renewTokenResult = RenewToken();

            if (renewTokenResult?.code == "0")
            {
                bearerToken = renewTokenResult.data.token;
            }
            else
            {
                var loginResult = Login();

                if (loginResult?.code == "0")
                {
                    bearerToken = loginResult.data.token;
                }
            }
        }

        /// <summary>
        /// Builds a fresh client per call on base URI plus route, posts the body as JSON and
        /// deserializes a successful reply into T. A non-success status, a transport error or a
        /// deserialization exception yields default(T), which is null for every response type here,
        /// so callers must expect null.
        /// </summary>
        private T Post<T>(string apiRoute, string requestBody)
        {
            try
            {
                var client = new RestClient(cashmaticEndpointUri?.ToString() + apiRoute);
                // Accepts the server certificate only when the platform reports no SSL policy
                // errors.
                client.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                var request = new RestRequest(Method.POST);
                client.Timeout = -1;
                AddNecessaryHeaders(request);
                request.AddParameter("application/json", requestBody, ParameterType.RequestBody);

                IRestResponse response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    return JsonConvert.DeserializeObject<T>(response.Content);
                }

                return default(T);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        /// <summary>
        /// Same flow as Post, but with a GET and no body.
        /// </summary>
        private T Get<T>(string apiRoute)
        {
            try
            {
                var client = new RestClient(cashmaticEndpointUri?.ToString() + apiRoute);
                client.RemoteCertificateValidationCallback = (sender, certificate, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
                var request = new RestRequest(Method.GET);
                client.Timeout = -1;
                AddNecessaryHeaders(request);

                IRestResponse response = client.Execute(request);

                if (response.IsSuccessful)
                {
                    return JsonConvert.DeserializeObject<T>(response.Content);
                }

                return default(T);
            }
            catch (Exception)
            {
                return default(T);
            }
        }

        public CashmaticResponseContent<LoginResponse> RenewToken()
        {
            return Post<CashmaticResponseContent<LoginResponse>>("/user/RenewToken",
                @"{
                     ""username"": " + JsonConvert.ToString(username) + @",
                     ""password"": " + JsonConvert.ToString(password) + @"
            }");
        }

        public CashmaticResponseContent<LoginResponse> Login()
        {
            return Post<CashmaticResponseContent<LoginResponse>>("/user/Login",
                @"{
                     ""username"": " + JsonConvert.ToString(username) + @",
                     ""password"": " + JsonConvert.ToString(password) + @"
            }");
        }

        /// <summary>
        /// Converts the amount to minor units: 12.50 becomes 1250, and 12.345 becomes 1234 because
        /// Convert.ToInt32 rounds half to even. Zero or negative amounts throw before any request
        /// is made. Amounts too large for an int make the conversion throw OverflowException. The
        /// token is not renewed here.
        /// </summary>
        public CashmaticResponseContent<StartPaymentRequest> StartPayment(decimal amount)
        {
            if (amount <= 0)
                throw new CashmaticException("Invalid amount", "Amount must be greater than zero.");

            var paymentRequest = new StartPaymentRequest()
            {
                amount = Convert.ToInt32(amount * 100),
                queueAllowed = false,
                reason = "Test payment",
                reference = "Test reference",
                customDisplayMessage = "Test message",
                allowExternalCancel = true,
                tipsAmount = 0,
            };

            return Post<CashmaticResponseContent<StartPaymentRequest>>("/transaction/StartPayment", JsonConvert.SerializeObject(paymentRequest));
        }

        /// <summary>
        /// Renews the token, then posts with no body; the reply's data stays untyped.
        /// </summary>
        public CashmaticResponseContent<object> CancelTransaction()
        {
            RenewOrLogin();
            return Post<CashmaticResponseContent<object>>("/transaction/CancelPayment", null);
        }

        /// <summary>
        /// Uses the current token as is; callers renew first, as GetActiveTransaction and
        /// ExchangeAmount do.
        /// </summary>
        public CashmaticResponseContent<ActivePaymentResponse> ActiveTransaction()
        {
            return Post<CashmaticResponseContent<ActivePaymentResponse>>("/device/ActiveTransaction", null);
        }

        public CashmaticResponseContent<LastTransactionResponse> LastTransaction()
        {
            RenewOrLogin();
            return Post<CashmaticResponseContent<LastTransactionResponse>>("/device/LastTransaction", null);
        }

        public CashmaticResponseContent<ActivePaymentResponse> GetActiveTransaction()
        {
            RenewOrLogin();
            return ActiveTransaction();
        }

        /// <summary>
        /// Runs one full cash operation and returns the last transaction record. Any other
        /// exception is rethrown as a CashmaticException with code "-1". This includes a null reply
        /// from StartPayment or ActiveTransaction, which makes the property access throw.
        /// </summary>
        public CashmaticResponseContent<LastTransactionResponse> ExchangeAmount(decimal amount)
        {
            try
            {

                RenewOrLogin();
                // First, we need to start the payment by setting an amount
                var startPaymentResult = StartPayment(amount);

                if (startPaymentResult.code != "0")
                {
                    throw new CashmaticException(startPaymentResult.code, startPaymentResult.message);
                }

                // Wait until we have the result of the payment
                while (true)
                {
                    // Polls every 200 ms with no upper bound; the loop ends only when the device
                    // reports the operation "idle".
                    var activeTransactionResult = ActiveTransaction().data;

                    if (activeTransactionResult.operation == "idle")
                    {
                        break;
                    }

                    System.Threading.Thread.Sleep(200);
                }

                // Fetch the last transaction
                return LastTransaction();
            }
            // A CashmaticException, the device's refusal among them, keeps its code.
            catch (CashmaticException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new CashmaticException(code: "-1", message: ex.Message);
            }
        }

        /// <summary>
        /// The token is renewed twice here, since CancelTransaction renews again.
        /// </summary>
        public void CancelPayment()
        {
            RenewOrLogin();
            CancelTransaction();
        }

        /// <summary>
        /// The token goes out without a scheme prefix, exactly as the device returned it.
        /// </summary>
        private void AddNecessaryHeaders(RestRequest request)
        {
            request.AddHeader("Authorization", bearerToken);
            request.AddHeader("Accept", "*/*");
            request.AddHeader("Content-Type", "application/json");
        }
    }
}
