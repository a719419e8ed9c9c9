/*
 * Carries a person's identity, contact and address details along with a company's name, owner and
 * a location-and-date line. Every field is a plain string with a public setter and no checks.
 */
namespace TelleRen
{
      public  class PrivacyInformations
    {
        public string companyNameAndAdress { get; set; }
        public string companyName { get; set; }
        public string companyOwnerName { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        /// <summary>
        /// The birth date is text, so its format is whatever the caller supplies.
        /// </summary>
        public string birthDate { get; set; }
        public string gender { get; set; }
        public string streetName { get; set; }
        public string streetNo { get; set; }
        public string postalCode { get; set; }
        public string city { get; set; }
        public string mobile { get; set; }
        public string tel { get; set; }
        public string email { get; set; }
        public string region { get; set; }
        public string locationAndDate { get; set; }
    }
}
