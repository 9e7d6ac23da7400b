/*
 * Extends CustomerData with UserName and Password, forming the account record that
 * GetProfileResponse carries in CustomerProfileObject.
 */
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class CustomerProfile : CustomerData 
    {
        public CustomerProfile(){}

        /// <summary>
        /// Forwards nine shared fields to the base constructor in its parameter order. ActiveHealth
        /// is not among them, so it stays null here and must be set through its property afterward.
        /// </summary>
        public CustomerProfile(string password = null, string userName = null, string country = null, string firstName = null, string lastName = null, string language = null, string emailConsent = null, string primaryUse = null, string emailAddress = null, string city = null, string companyName = null)
            : base(country, firstName, lastName, language, emailConsent, primaryUse, emailAddress, city, companyName)
        {
            Password = password;
            UserName = userName;

        }

        /// <label>Password</label>
        /// <description>user account password.</description>
        [DataMember(Name="Password")]
        public string Password { get; set; }

        /// <label>UserName</label>
        /// <description>user account Email.</description>
        [DataMember(Name="UserName")]
        public string UserName { get; set; }

    }
}
