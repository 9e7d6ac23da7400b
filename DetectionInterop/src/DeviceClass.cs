/*
 * A serializable record of one detected printer, filled only by code in this assembly since every
 * setter is internal. USB records carry their port name, such as USB001, in IpAddress.
 * SerialNumber holds at most the first ten characters of FullSerialNumber.
 */
using System.Runtime.Serialization;

namespace DetectionInterop
{
    [DataContract]
    public class DeviceClass
    {
        [DataMember]
        public string DetectMethod { get; internal set; }

        [DataMember]
        public string DeviceType { get; internal set; }

        [DataMember]
        public string FullSerialNumber { get; internal set; }

        [DataMember]
        public string IpAddress { get; internal set; }

        [DataMember]
        public bool IsDefaultPrinter { get; internal set; }

        [DataMember]
        public string ModelName { get; internal set; }

        [DataMember]
        public string ModelNumber { get; internal set; }

        [DataMember]
        public string SerialNumber { get; internal set; }

        [DataMember]
        public string VidPid { get; internal set; }

        [DataMember]
        public string HostName { get; internal set; }

        [DataMember]
        public string DeviceManufacturer { get; internal set; }
    }
}
