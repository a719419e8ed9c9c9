/*
 * Plain data types shared by the fidelity engines and their callers. FidelityResponse bundles a
 * card number with optional card, member and contact parts. EnrollRequest carries enrolment data,
 * and RedemptionRule mirrors one row of FidelityRedemptionRules. None of them validates or
 * computes anything. Unset reference members stay null, so callers check CardInfo and contactInfo
 * before dereferencing them.
 */
using System;

namespace PromoEngine
{
    /// <summary>
    /// The receipt the promotion engine works on; the fidelity engines only pass it through.
    /// </summary>
    public class ShoppingCart
    {
    }
}

namespace PromoEngine.Fidelity
{
    public enum CardStatus
    {
        /// <summary>
        /// The only status defined, and therefore also the default value of CardInfo.CardStatus.
        /// </summary>
        Active
    }

    public class FidelityResponse
    {
        public string CardNumber { get; set; }
        public CardInfo CardInfo { get; set; }
        public MemberInfo MemberInfo { get; set; }
        /// <summary>
        /// Lower-case name, unlike its sibling properties; code reads it as contactInfo.
        /// </summary>
        public Contact contactInfo { get; set; }
    }

    public class CardInfo
    {
        /// <summary>
        /// The example passes this value as the points argument of GetFidelityRedemptionRules to
        /// judge which rules are reached.
        /// </summary>
        public int AvailablePointsAmount { get; set; }
        public int TotalPointsAmount { get; set; }
        public int BlockedPointsAmount { get; set; }
        public CardStatus CardStatus { get; set; }
        public DateTime? ExpireDate { get; set; }
    }

    public class MemberInfo
    {
    }

    public class Contact
    {
        /// <summary>
        /// Guid key; the example stores this same value in Contacts.ContactId to tie a card barcode
        /// to the CRM contact.
        /// </summary>
        public Guid ContactId { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string Tel { get; set; }
        public string StreetName { get; set; }
        public string City { get; set; }
        public string PostalCode { get; set; }
        public string RegionCode { get; set; }
        public string Gender { get; set; }
        public string ExternalCode { get; set; }
        public DateTime? BirthDate { get; set; }
        /// <summary>
        /// These consent flags are nullable, so null stays distinct from false.
        /// </summary>
        public bool? AuthMarketingNotifications { get; set; }
        public bool? AuthMarketingAnalysis { get; set; }
        public bool? AuthSensitiveData { get; set; }
        public bool? AuthThirdPartyAnalysis { get; set; }
        public DateTime? PrivacySignTime { get; set; }
    }

    /// <summary>
    /// The customer data the POS collects to enrol a card; gender is the CRM's code (1 male, 2 female).
    /// </summary>
    public class EnrollRequest
    {
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string email { get; set; }
        public string mobile { get; set; }
        public string streetName { get; set; }
        public string streetNo { get; set; }
        public string postalCode { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public DateTime? birthDate { get; set; }
        /// <summary>
        /// Nullable, so an unknown gender stays null rather than 0.
        /// </summary>
        public int? gender { get; set; }
        public bool marketingContent { get; set; }
        public bool profilingContent { get; set; }
        public bool sensitiveData { get; set; }
        public bool thirdPartiesContent { get; set; }
    }

    public class RedemptionRule
    {
        public int FidelityRedemptionRuleId { get; set; }
        public int FidelityCardTypeId { get; set; }
        public string Description { get; set; }
        public int Points { get; set; }
        /// <summary>
        /// Filled with Convert.ToDecimal from the rule row, so a DBNull value never reaches it.
        /// </summary>
        public decimal DiscountValue { get; set; }
    }
}
