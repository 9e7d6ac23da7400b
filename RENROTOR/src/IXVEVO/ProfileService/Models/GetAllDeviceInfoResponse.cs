/*
 * Bundles a device query result as three separate lists: mobile devices, full device records and
 * faults.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class GetAllDeviceInfoResponse 
    {
        public GetAllDeviceInfoResponse(){}

        /// <summary>
        /// Each list is stored by reference and left null when not given. A response can therefore
        /// hold devices and faults at the same time, or neither, and callers must check each list
        /// for null before use.
        /// </summary>
        public GetAllDeviceInfoResponse(IList<MobileDeviceInterchange> mobileDevices = null, IList<DeviceInterchange> deviceList = null, IList<Fault> faultItemList = null)
        {
            MobileDevices = mobileDevices;
            DeviceList = deviceList;
            FaultItemList = faultItemList;
        }

        /// <label>MobileDevices</label>
        /// <description>List of MobileDevices.</description>
        [DataMember(Name="MobileDevices")]
        public IList<MobileDeviceInterchange> MobileDevices { get; set; }

        /// <label>DeviceList</label>
        /// <description>List of Devices.</description>
        [DataMember(Name="DeviceList")]
        public IList<DeviceInterchange> DeviceList { get; set; }

        /// <label>FaultItemList</label>
        /// <description>List of FaultItems.</description>
        [DataMember(Name="FaultItemList")]
        public IList<Fault> FaultItemList { get; set; }

    }
}
