/*
 * Carries a device's entitlement dates and country code, held by
 * DeviceInterchange.DeviceEntitlement. The warranty start, warranty end and care pack end dates
 * are nullable DateTime values. The software and hardware care pack end dates are plain strings,
 * so any parsing or comparison of those two is left to the code that reads them.
 */
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class DeviceEntitlementInterchange 
    {
        /// <summary>
        /// Gives an instance whose code and dates are all null.
        /// </summary>
        public DeviceEntitlementInterchange(){}

        /// <summary>
        /// All arguments are optional and null by default. A missing date stays null rather than
        /// becoming DateTime.MinValue, so readers must check HasValue before using one.
        /// </summary>
        public DeviceEntitlementInterchange(string countryCode = null, System.DateTime? warrantyStartDate = null, System.DateTime? carePackEndDate = null, System.DateTime? warrantyEndDate = null, string softwareCarePackEndDate = null, string hardwareCarePackEndDate = null)
        {
            CountryCode = countryCode;
            WarrantyStartDate = warrantyStartDate;
            CarePackEndDate = carePackEndDate;
            WarrantyEndDate = warrantyEndDate;
            // These two end dates take strings, unlike the DateTime? arguments before them, and
            // are stored unparsed.
            SoftwareCarePackEndDate = softwareCarePackEndDate;
            HardwareCarePackEndDate = hardwareCarePackEndDate;
        }

        /// <label>CountryCode</label>
        /// <description>CountryCode</description>
        [DataMember(Name="CountryCode")]
        public string CountryCode { get; set; }

        /// <label>WarrantyStartDate</label>
        /// <description>WarrantyStartDate</description>
        [DataMember(Name="WarrantyStartDate")]
        public System.DateTime? WarrantyStartDate { get; set; }

        /// <label>CarePackEndDate</label>
        /// <description>CarePackEndDate</description>
        [DataMember(Name="CarePackEndDate")]
        public System.DateTime? CarePackEndDate { get; set; }

        /// <label>WarrantyEndDate</label>
        /// <description>WarrantyEndDate</description>
        [DataMember(Name="WarrantyEndDate")]
        public System.DateTime? WarrantyEndDate { get; set; }

        /// <label>SoftwareCarePackEndDate</label>
        /// <description>SoftwareCarePackEndDate</description>
        [DataMember(Name="SoftwareCarePackEndDate")]
        public string SoftwareCarePackEndDate { get; set; }

        /// <label>HardwareCarePackEndDate</label>
        /// <description>HardwareCarePackEndDate</description>
        [DataMember(Name="HardwareCarePackEndDate")]
        public string HardwareCarePackEndDate { get; set; }

    }
}
