/*
 * Property bag for one device record. DeviceDetection.GetDeviceFromRegKey fills it from a device
 * registry key and serializes it to JSON, where these property names become the member names.
 */
namespace RENROTOR.Utils
{
    internal class Device
    {
        public string Pn { get; set; }
        public string Sn { get; set; }
        public string Pl { get; set; }
        public string PName { get; set; }
        public string sOid { get; set; }
        public string pOid { get; set; }
        public string SysID { get; set; }
        public int Type { get; set; }
        public string DetectMethod { get; set; }
        public string WSD { get; set; }
        public string WED { get; set; }
        public string CED { get; set; }
        public string Location { get; set; }
        public string Inklevels { get; set; }
        public string UsedPaperCount { get; set; }
        public string AvailableDiags { get; set; }
        public string Masl { get; set; }
    }
}
