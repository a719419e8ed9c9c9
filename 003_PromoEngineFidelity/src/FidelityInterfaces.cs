/*
 * Declares the optional capabilities an engine may offer, enrolling, updating and issuing a
 * virtual card, each turning an EnrollRequest into a FidelityResponse. They are nested in
 * FidelityInterfaces, which callers bring in with using static, and the file adds two simple
 * request and response shapes.
 */
namespace PromoEngine.Fidelity
{
    using System;

    public class FidelityInterfaces
    {
        public interface IEnrollCustomer
        {
            FidelityResponse Enroll(EnrollRequest request);
        }
        public interface IUpdateCustomer
        {
            FidelityResponse Update(EnrollRequest request);
        }

        /// <summary>
        /// EngageCRMFidelityEngine implements this by enrolling the contact in the CRM with a newly
        /// generated card number.
        /// </summary>
        public interface IVirtualCard
        {
            FidelityResponse GetVirtualCard(EnrollRequest virtualRequest);
        }
    }

    public class ECRMVirtualRequest
    {
        public string Email { get; set; }
        public string FiscalCode { get; set; }
        public string Firstname { get; set; }

        public bool IsPrivacyAccepted { get; set; }

        public bool IsPrivacyMarketingAccepted { get; set; }

        public bool IsPrivacyProfilingAccepted { get; set; }
        public DateTime? Birthday { get; set; }
        public string Address { get; set; }
        public string Gender { get; set; }
        public string Surname { get; set; }
        public string Code { get; set; }
    }
    public class ECRMVirtualFidelityResponse
    {
        public string CardNumber { get; set; }
    }
}
