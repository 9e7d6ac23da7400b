/*
 * Identifies one mobile device by a nullable integer id and a platform string, and is listed in
 * GetAllDeviceInfoResponse.MobileDevices.
 */
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class MobileDeviceInterchange 
    {
        public MobileDeviceInterchange(){}

        /// <summary>
        /// Both arguments are optional, and a device without an id keeps MobileDeviceId null rather
        /// than zero.
        /// </summary>
        public MobileDeviceInterchange(int? mobileDeviceId = null, string platform = null)
        {
            MobileDeviceId = mobileDeviceId;
            Platform = platform;
        }

        /// <label>MobileDeviceId</label>
        /// <description>MobileDeviceId</description>
        [DataMember(Name="MobileDeviceId")]
        public int? MobileDeviceId { get; set; }

        /// <label>Platform</label>
        /// <description>Platform</description>
        [DataMember(Name="Platform")]
        public string Platform { get; set; }

    }
}
