/*
 * Copies a PrivacyInformations object's fields into a record and stamps it with the current date.
 * The record is also an ArrayList whose only element is itself.
 */
namespace TelleRen
{
    using System.Collections;

    public class PrivacyReportData : ArrayList
    {
        public string companyNameAndAdress { get; set; }
        public string companyName { get; set; }
        public string companyOwnerName { get; set; }
        public string firstName { get; set; }
        public string lastName { get; set; }
        public string birthDate { get; set; }
        public string gender { get; set; }
        public string streetName { get; set; }
        public string streetNumber { get; set; }
        public string postalCode { get; set; }
        public string city { get; set; }
        public string region { get; set; }
        public string mobile { get; set; }
        public string tel { get; set; }
        public string email { get; set; }
        public string createTime { get; set; }
        public string locationAndDate { get; set; }

        /// <summary>
        /// privacyInfo must not be null, since its fields are read directly. streetNo is copied
        /// into streetNumber; every other field keeps its name.
        /// </summary>
        public PrivacyReportData(PrivacyInformations privacyInfo)
        {
            this.companyNameAndAdress = privacyInfo.companyNameAndAdress;
            this.companyName = privacyInfo.companyName;
            this.companyOwnerName = privacyInfo.companyOwnerName;
            this.locationAndDate = privacyInfo.locationAndDate;
            this.firstName = privacyInfo.firstName;
            this.lastName = privacyInfo.lastName;
            this.birthDate = privacyInfo.birthDate;
            this.streetName = privacyInfo.streetName;
            this.gender = privacyInfo.gender;
            this.streetNumber = privacyInfo.streetNo;
            this.postalCode = privacyInfo.postalCode;
            this.city = privacyInfo.city;
            this.region = privacyInfo.region;
            this.mobile = privacyInfo.mobile;
            this.email = privacyInfo.email;
            this.tel = privacyInfo.tel;
            // Uses the local date from DateTime.Now, written as day, month and four-digit year.
            // The dots in the custom format are literal, so they do not change with culture.
            this.createTime = string.Format("{0:dd.MM.yyyy}", System.DateTime.Now);
            // Adding itself makes the object a one-element list wherever an IList or ArrayList is
            // expected.
            this.Add(this);
        }
    }
}
