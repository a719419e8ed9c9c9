// STAND-IN for Scalapay's in-store HTTP API, as TelleRen's ScalapayClient calls it: barcode orders,
// order status by token, pay-by-link orders, void and refund. It checks the Bearer API key given on
// the command line (401 otherwise), keeps the orders it creates (all stay unpaid), answers 404 for
// an unknown token and 400 for a request it cannot take. A refund whose requestId it has seen before
// is a retry: it gets the first answer again and refunds nothing more.
// Usage: Scalapay <port> <apiKey>
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public sealed class ScalapayServer : JsonHttpStub
    {
        private readonly string apiKey;

        public ScalapayServer(string apiKey)
        {
            this.apiKey = apiKey;
        }

        /// <summary>
        /// The orders by token, each with what was asked for, its status and what was refunded.
        /// </summary>
        public Dictionary<string, JsonObject> Orders { get; } = new Dictionary<string, JsonObject>();

        private readonly Dictionary<string, (int, object)> refunds = new Dictionary<string, (int, object)>();

        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("Usage: Scalapay <port> <apiKey>");
                return 2;
            }
            using (ScalapayServer server = new ScalapayServer(args[1]))
            {
                server.Start(int.Parse(args[0]));
                Console.WriteLine("Scalapay stand-in listening on http://127.0.0.1:" + server.Port);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }

        protected override (int Status, object Body) Handle(string method, string path, NameValueCollection headers, JsonNode body)
        {
            if (headers["Authorization"] != "Bearer " + apiKey)
                return (401, Message("message", "Invalid API key"));

            Match match;
            if (method == "POST" && path == "/v1/instore/orders")
            {
                if (string.IsNullOrWhiteSpace((string)body["barcode"]))
                    return (400, Message("message", "barcode is required"));
                return Create(body, "barcode");
            }
            if (method == "POST" && path == "/v2/instore/paybylink/orders")
            {
                JsonNode consumer = body["consumer"];
                if (consumer == null || (consumer["email"] == null && consumer["phoneDialNumber"] == null))
                    return (400, Message("message", "consumer email or phone is required"));
                return Create(body, "link");
            }
            if ((match = Regex.Match(path, "^/v1/instore/orders/([^/]+)$")).Success && method == "GET")
                return Find(match, order => (200, order));
            if ((match = Regex.Match(path, "^/v2/instore/paybylink/orders/([^/]+)/void$")).Success && method == "POST")
                return Find(match, order =>
                {
                    if ((string)order["channel"] != "link" || (string)order["status"] != "pending")
                        return (400, Message("message", "Only a pending pay-by-link order can be voided"));
                    order["status"] = "voided";
                    return (200, order);
                });
            if ((match = Regex.Match(path, "^/v1/instore/orders/([^/]+)/refund$")).Success && method == "POST")
                return Find(match, order =>
                {
                    string requestId = (string)body["requestId"] ?? "";
                    if (refunds.TryGetValue(requestId, out var earlier))
                        return earlier;
                    decimal refund = decimal.Parse((string)body["refundAmount"]["amount"], CultureInfo.InvariantCulture);
                    decimal refunded = (decimal)order["refunded"] + refund;
                    if (refund <= 0 || refunded > (decimal)order["amount"])
                        return (400, Message("message", "Refund amount exceeds the order amount"));
                    order["refunded"] = refunded;
                    return refunds[requestId] = (200, new JsonObject { ["token"] = order["token"].DeepClone(), ["refundedAmount"] = refund, ["totalRefunded"] = refunded });
                });
            return (404, Message("message", "Not found"));
        }

        private (int, object) Create(JsonNode body, string channel)
        {
            decimal amount = decimal.Parse((string)body["totalAmount"]?["amount"] ?? "0", CultureInfo.InvariantCulture);
            if (amount <= 0)
                return (400, Message("message", "totalAmount must be greater than zero"));
            string token = "SPAY-" + Guid.NewGuid().ToString("N").Substring(0, 12).ToUpperInvariant();
            JsonObject order = new JsonObject
            {
                ["token"] = token,
                ["status"] = "pending",
                ["channel"] = channel,
                ["amount"] = amount,
                ["refunded"] = 0m,
                ["merchantReference"] = body["merchantReference"]?.DeepClone(),
                ["expires"] = DateTime.UtcNow.AddMinutes(30),
                ["checkoutUrl"] = channel == "link" ? "http://127.0.0.1:" + Port + "/checkout/" + token : null
            };
            Orders[token] = order;
            return (200, order);
        }

        private (int, object) Find(Match match, Func<JsonObject, (int, object)> action)
        {
            JsonObject order;
            return Orders.TryGetValue(Uri.UnescapeDataString(match.Groups[1].Value), out order) ? action(order) : (404, Message("message", "Order not found"));
        }
    }
}
