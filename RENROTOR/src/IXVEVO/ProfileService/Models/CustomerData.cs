/*
 * Holds a customer's contact and preference fields as a flat data object. Every value is a string
 * except the nullable ActiveHealth flag. Each property's DataMember name equals its own name, so a
 * serializer that reads those attributes uses the same keys. CustomerProfile derives from this
 * class and passes its shared values through the full constructor here.
 */
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class CustomerData 
    {
        /// <summary>
        /// Leaves every property null. A bare new CustomerData() binds here rather than to the
        /// all-optional overload, because C# prefers the candidate that needs no default arguments.
        /// </summary>
        public CustomerData(){}

        /// <summary>
        /// Every parameter defaults to null, so callers can pass only the fields they have by name,
        /// for example country: and city:, and the rest stay null.
        /// </summary>
        public CustomerData(string country = null, string firstName = null, string lastName = null, string language = null, string emailConsent = null, string primaryUse = null, string emailAddress = null, string city = null, string companyName = null, bool? activeHealth = null)
        {
            // Values are assigned straight through with no validation or trimming, so empty
            // strings and nulls are kept as given.
            Country = country;
            FirstName = firstName;
            LastName = lastName;
            Language = language;
            EmailConsent = emailConsent;
            PrimaryUse = primaryUse;
            EmailAddress = emailAddress;
            City = city;
            CompanyName = companyName;
            ActiveHealth = activeHealth;
        }

        /// <label>Country</label>
        /// <description>Country</description>
        [DataMember(Name="Country")]
        public string Country { get; set; }

        /// <label>FirstName</label>
        /// <description>FirstName</description>
        [DataMember(Name="FirstName")]
        public string FirstName { get; set; }

        /// <label>LastName</label>
        /// <description>LastName</description>
        [DataMember(Name="LastName")]
        public string LastName { get; set; }

        /// <label>Language</label>
        /// <description>Language</description>
        [DataMember(Name="Language")]
        public string Language { get; set; }

        /// <label>EmailConsent</label>
        /// <description>EmailConsent</description>
        [DataMember(Name="EmailConsent")]
        public string EmailConsent { get; set; }

        /// <label>PrimaryUse</label>
        /// <description>PrimaryUse</description>
        [DataMember(Name="PrimaryUse")]
        public string PrimaryUse { get; set; }

        /// <label>EmailAddress</label>
        /// <description>EmailAddress</description>
        [DataMember(Name="EmailAddress")]
        public string EmailAddress { get; set; }

        /// <label>City</label>
        /// <description>City</description>
        [DataMember(Name="City")]
        public string City { get; set; }

        /// <label>CompanyName</label>
        /// <description>CompanyName</description>
        [DataMember(Name="CompanyName")]
        public string CompanyName { get; set; }

        /// <label>ActiveHealth</label>
        /// <description>ActiveHealth</description>
        [DataMember(Name="ActiveHealth")]
        public bool? ActiveHealth { get; set; }

    }
}
