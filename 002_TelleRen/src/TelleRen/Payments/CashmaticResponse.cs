/*
 * Defines the data payloads exchanged with the device, bound by Newtonsoft.Json to JSON keys of
 * the same names. StartPaymentRequest is serialized as the StartPayment request body and also
 * types that call's reply data. LastTransactionResponse adds two fields to the active-payment
 * shape, so one poll result and the final record share the same properties.
 */
using System;
using System.Collections.Generic;

namespace TelleRen.Payments
{

    public class LoginResponse
    {
        public String token { get; set; }
        public String refreshToken { get; set; }
        public int type { get; set; }
    }

    public class StartPaymentRequest
    {
        /// <summary>
        /// In minor units, as StartPayment produces by multiplying the decimal amount by 100.
        /// </summary>
        public int amount { get; set; }
        public bool queueAllowed { get; set; }
        public string reason { get; set; }
        public string reference { get; set; }
        public string customDisplayMessage { get; set; }
        public bool allowExternalCancel { get; set; }
        public int tipsAmount { get; set; }
    }

    public class ActivePaymentResponse
    {
        public int id { get; set; }
        /// <summary>
        /// ExchangeAmount stops polling once this reads "idle".
        /// </summary>
        public string operation { get; set; }
        public int tipsAmount { get; set; }
        public decimal requested { get; set; }
        public decimal inserted { get; set; }
        public decimal dispensed { get; set; }
        public decimal notDispensed { get; set; }
        public string currency { get; set; }
        public int queuePosition { get; set; }
        public decimal operationPercentage { get; set; }
        public String status { get; set; }
        public DateTime updatedAt { get; set; }
        public List<Denomination> denominationsInserted { get; set; }
        public List<Denomination> denominationsDispensed { get; set; }
        public List<Denomination> denominationsTransfered { get; set; }
    }

    public class LastTransactionResponse : ActivePaymentResponse
    {
        public String end { get; set; }
        public String module { get; set; }
    }

    public class Denomination
    {
        public int value { get; set; }
        public string currency { get; set; }
        public int level { get; set; }
        public string type { get; set; }
        public string routing { get; set; }
    }

}
