using System;
using System.Collections.Generic;

namespace PromoEngine.Fidelity.Models.Engage
{
    /// <summary>
    /// What the Engage CRM answers: a success flag, its message on a refusal, and the item asked for.
    /// </summary>
    public class EngageResponse
    {
        public bool IsSuccessful { get; set; }
        public string ErrorMessage { get; set; }
    }

    public class EngageResponse<T> : EngageResponse
    {
        public T Item { get; set; }
    }

    /// <summary>
    /// Item is the new loyalty card number.
    /// </summary>
    public class LoyaltyResponse : EngageResponse<string>
    {
    }

    public class GetDradarenContactResponse : EngageResponse<DradarenContact>
    {
    }

    public class DradarenContact
    {
        public string ContactId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailAddress { get; set; }
        public string Telephone { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string Province { get; set; }
        public int? GenderCode { get; set; }
        public DateTime? BirthDate { get; set; }
        public bool? AllowMktPromo { get; set; }
        public bool? AllowMarketAnalysis { get; set; }
        public bool? AllowSmsConsent { get; set; }
        public bool? AllowDataAnalysis { get; set; }
        public DateTime? PrivacyApprovalDate { get; set; }
        public string LoyaltyCardNumber { get; set; }
        public List<LoyaltyCard> LoyaltyCards { get; set; } = new List<LoyaltyCard>();
    }

    public class LoyaltyCard
    {
        public decimal? PointsBalance { get; set; }
        public DateTime? EnableDate { get; set; }
        public DateTime? ExpireDate { get; set; }
    }
}
