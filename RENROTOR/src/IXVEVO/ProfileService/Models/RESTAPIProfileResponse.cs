/*
 * Carries a customer profile in a flat form along with a fault list. Its fields overlap
 * CustomerData but differ in name and type: Email and Company where CustomerData has EmailAddress
 * and CompanyName. It also has a nullable bool EmailOffers where CustomerData has the string
 * EmailConsent. No conversion between the two shapes is defined here, so any mapping must
 * translate those names and types explicitly.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class RESTAPIProfileResponse 
    {
        public RESTAPIProfileResponse(){}

        /// <summary>
        /// Every parameter defaults to null, and ActiveHealth is accepted here, unlike in the
        /// CustomerProfile constructor.
        /// </summary>
        public RESTAPIProfileResponse(IList<Fault> faultItemList = null, string firstName = null, string lastName = null, string email = null, string city = null, bool? emailOffers = null, string primaryUse = null, string country = null, string language = null, string company = null, bool? activeHealth = null)
        {
            // FaultItemList may be set alongside the profile fields; nothing here clears or checks
            // one against the other.
            FaultItemList = faultItemList;
            FirstName = firstName;
            LastName = lastName;
            Email = email;
            City = city;
            // EmailOffers is nullable, so a missing answer stays null instead of becoming false.
            EmailOffers = emailOffers;
            PrimaryUse = primaryUse;
            Country = country;
            Language = language;
            Company = company;
            // All assignments are direct, with no trimming or validation of the strings.
            ActiveHealth = activeHealth;
        }

        /// <label>FaultItemList</label>
        /// <description>FaultItemList</description>
        [DataMember(Name="FaultItemList")]
        public IList<Fault> FaultItemList { get; set; }

        /// <label>FirstName</label>
        /// <description>FirstName</description>
        [DataMember(Name="FirstName")]
        public string FirstName { get; set; }

        /// <label>LastName</label>
        /// <description>LastName</description>
        [DataMember(Name="LastName")]
        public string LastName { get; set; }

        /// <label>Email</label>
        /// <description>Email</description>
        [DataMember(Name="Email")]
        public string Email { get; set; }

        /// <label>City</label>
        /// <description>City</description>
        [DataMember(Name="City")]
        public string City { get; set; }

        /// <label>EmailOffers</label>
        /// <description>EmailOffers</description>
        [DataMember(Name="EmailOffers")]
        public bool? EmailOffers { get; set; }

        /// <label>PrimaryUse</label>
        /// <description>PrimaryUse</description>
        [DataMember(Name="PrimaryUse")]
        public string PrimaryUse { get; set; }

        /// <label>Country</label>
        /// <description>Country</description>
        [DataMember(Name="Country")]
        public string Country { get; set; }

        /// <label>Language</label>
        /// <description>Language</description>
        [DataMember(Name="Language")]
        public string Language { get; set; }

        /// <label>Company</label>
        /// <description>Company</description>
        [DataMember(Name="Company")]
        public string Company { get; set; }

        /// <label>ActiveHealth</label>
        /// <description>ActiveHealth</description>
        [DataMember(Name="ActiveHealth")]
        public bool? ActiveHealth { get; set; }

    }
}
