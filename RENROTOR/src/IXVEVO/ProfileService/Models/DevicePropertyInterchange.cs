/*
 * Holds the descriptive and identifying details of one device: names, product identifiers, serial
 * numbers, links and system identifiers. DeviceInterchange holds one instance in its
 * DeviceProperty. The class derives from BindableBase, but only NickName calls OnPropertyChanged
 * when it changes; every other member is an auto-property with no notification. Almost every value
 * is a string, including those named like dates, so parsing is left to readers. The only typed
 * values are the nullable flags and the nullable ProductType. Three members have DataMember names
 * that differ in case from their property names.
 */
using System.Runtime.Serialization;

using IXVEVO.SupportAssistant.Engine;

namespace IXVEVO.ProfileService.Models 
{
    public class DevicePropertyInterchange : BindableBase 
    {
        /// <summary>
        /// Produces an instance with every member null. NickName's setter is not run, so no
        /// notification fires.
        /// </summary>
        public DevicePropertyInterchange(){}

        /// <summary>
        /// Takes forty-five optional parameters, all null by default, so callers normally pass only
        /// a few by name; a positional call must match the order exactly. Several parameter names
        /// keep unusual casing, such as productNameOID, uUID or wSD, and named arguments must use
        /// those exact spellings.
        /// </summary>
        public DevicePropertyInterchange(bool? isRemoved = null, bool? useFullSerial = null, bool? isHPSAInstalled = null, string nickName = null, string productName = null, string productNumber = null, string fullSerialNumber = null, string vidPid = null, string location = null, string productLineCode = null, string productNameOID = null, string productSeriesOID = null, string supportLink = null, string faqLink = null, string manualLink = null, string imageLink = null, string serialNumber = null, string status = null, string bod = null, int? productType = null, string detectMethod = null, string productBigSeriesOID = null, string masl = null, string warrantyNoCarepaq = null, string extendWarrantyPw = null, string afterEOS = null, string uUID = null, string uUIDSrc = null, string operatingSystem = null, string manufacturer = null, bool? isHPProduct = null, string productLineGroup = null, string wSD = null, string wED = null, string cED = null, string msgCodes = null, string userCheckDate = null, string imageLinkHR1 = null, string imageLinkHR2 = null, string eOS = null, string secondarySerialNumber = null, bool? preferred = null, string @dynamic = null, string hPSAVersion = null, string sysID = null)
        {
            // The three leading flags are nullable bools, so null stays distinct from false.
            IsRemoved = isRemoved;
            UseFullSerial = useFullSerial;
            IsHPSAInstalled = isHPSAInstalled;
            // NickName is the one member assigned through a notifying setter. A non-null nickName
            // differs from the null backing field and raises OnPropertyChanged("NickName") during
            // construction, while null raises nothing.
            NickName = nickName;
            ProductName = productName;
            ProductNumber = productNumber;
            // FullSerialNumber and SerialNumber are separate members. This constructor sets them
            // independently, and nothing here keeps them consistent or chooses between them,
            // whatever UseFullSerial holds.
            FullSerialNumber = fullSerialNumber;
            VidPid = vidPid;
            Location = location;
            ProductLineCode = productLineCode;
            // ProductNameOid has the DataMember name ProductNameOID, so a serializer that reads
            // the attribute keeps the upper-case OID in the key even though the property name does
            // not.
            ProductNameOid = productNameOID;
            // ProductSeriesOid follows the same pattern, with the DataMember name
            // ProductSeriesOID.
            ProductSeriesOid = productSeriesOID;
            // The four link members are stored as given with no URL validation, so an empty or
            // malformed link is kept as is.
            SupportLink = supportLink;
            FaqLink = faqLink;
            ManualLink = manualLink;
            ImageLink = imageLink;
            // This SerialNumber is independent of the SerialNumber on DeviceInterchange; nothing
            // in these classes copies one into the other.
            SerialNumber = serialNumber;
            // Status is a string here, unlike the integer Status on messages and history entries.
            Status = status;
            BOD = bod;
            // ProductType is the only integer member and is stored without a range check.
            ProductType = productType;
            DetectMethod = detectMethod;
            // ProductBigSeriesOid likewise has the DataMember name ProductBigSeriesOID.
            ProductBigSeriesOid = productBigSeriesOID;
            Masl = masl;
            // These members, and WSD, WED and CED below, are strings, so any value they hold is
            // kept unparsed.
            WarrantyNoCarepaq = warrantyNoCarepaq;
            ExtendWarrantyPw = extendWarrantyPw;
            AfterEOS = afterEOS;
            // UUID and UUIDSrc are stored as separate strings; nothing here checks that they agree
            // or are set together.
            UUID = uUID;
            UUIDSrc = uUIDSrc;
            OperatingSystem = operatingSystem;
            Manufacturer = manufacturer;
            IsHPProduct = isHPProduct;
            ProductLineGroup = productLineGroup;
            WSD = wSD;
            WED = wED;
            CED = cED;
            // MsgCodes is one string rather than a list, so any splitting into separate codes is
            // left to the reader.
            MsgCodes = msgCodes;
            // UserCheckDate is kept as a string, not a DateTime.
            UserCheckDate = userCheckDate;
            // ImageLinkHR1 and ImageLinkHR2 sit alongside ImageLink as three independent values,
            // and none falls back to another when null.
            ImageLinkHR1 = imageLinkHR1;
            ImageLinkHR2 = imageLinkHR2;
            EOS = eOS;
            SecondarySerialNumber = secondarySerialNumber;
            // Preferred is a nullable bool, and nothing in this class ensures that only one device
            // is marked preferred.
            Preferred = preferred;
            // The @ lets the name dynamic, which C# treats as a contextual keyword, be used
            // verbatim as the parameter identifier.
            Dynamic = @dynamic;
            HPSAVersion = hPSAVersion;
            // SysID is the last assignment. A parameter added to the signature also needs its own
            // assignment here, or its property silently stays null.
            SysID = sysID;
        }

        /// <label>IsRemoved</label>
        /// <description>IsRemoved</description>
        [DataMember(Name="IsRemoved")]
        public bool? IsRemoved { get; set; }

        /// <label>UseFullSerial</label>
        /// <description>UseFullSerial</description>
        [DataMember(Name="UseFullSerial")]
        public bool? UseFullSerial { get; set; }

        /// <label>IsHPSAInstalled</label>
        /// <description>IsHPSAInstalled</description>
        [DataMember(Name="IsHPSAInstalled")]
        public bool? IsHPSAInstalled { get; set; }

        /// <label>NickName</label>
        /// <description>NickName</description>
        [DataMember(Name="NickName")]
        public string NickName 
        {
            // Returns the backing field, which is null until a value is set.
            get { return _NickName; }
            set
            {
                // Strings compare by value here, so assigning an equal string, even a different
                // instance, changes nothing and raises no notification; null to null is also a
                // no-op.
                if (_NickName == value)
                    return;
                _NickName = value;
                // The literal must stay in step with the property name for listeners that match on
                // it.
                OnPropertyChanged(@"NickName");
            }
        }
        /// <summary>
        /// Backing field for NickName; assigning it directly skips OnPropertyChanged.
        /// </summary>
        private string _NickName;

        /// <label>ProductName</label>
        /// <description>ProductName</description>
        [DataMember(Name="ProductName")]
        public string ProductName { get; set; }

        /// <label>ProductNumber</label>
        /// <description>ProductNumber</description>
        [DataMember(Name="ProductNumber")]
        public string ProductNumber { get; set; }

        /// <label>FullSerialNumber</label>
        /// <description>FullSerialNumber</description>
        [DataMember(Name="FullSerialNumber")]
        public string FullSerialNumber { get; set; }

        /// <label>VidPid</label>
        /// <description>VidPid</description>
        [DataMember(Name="VidPid")]
        public string VidPid { get; set; }

        /// <label>Location</label>
        /// <description>Location</description>
        [DataMember(Name="Location")]
        public string Location { get; set; }

        /// <label>ProductLineCode</label>
        /// <description>ProductLineCode</description>
        [DataMember(Name="ProductLineCode")]
        public string ProductLineCode { get; set; }

        /// <label>ProductNameOID</label>
        /// <description>ProductNameOID</description>
        [DataMember(Name="ProductNameOID")]
        public string ProductNameOid { get; set; }

        /// <label>ProductSeriesOID</label>
        /// <description>ProductSeriesOID</description>
        [DataMember(Name="ProductSeriesOID")]
        public string ProductSeriesOid { get; set; }

        /// <label>SupportLink</label>
        /// <description>SupportLink</description>
        [DataMember(Name="SupportLink")]
        public string SupportLink { get; set; }

        /// <label>FaqLink</label>
        /// <description>FaqLink</description>
        [DataMember(Name="FaqLink")]
        public string FaqLink { get; set; }

        /// <label>ManualLink</label>
        /// <description>ManualLink</description>
        [DataMember(Name="ManualLink")]
        public string ManualLink { get; set; }

        /// <label>ImageLink</label>
        /// <description>ImageLink</description>
        [DataMember(Name="ImageLink")]
        public string ImageLink { get; set; }

        /// <label>SerialNumber</label>
        /// <description>SerialNumber</description>
        [DataMember(Name="SerialNumber")]
        public string SerialNumber { get; set; }

        /// <label>Status</label>
        /// <description>Status</description>
        [DataMember(Name="Status")]
        public string Status { get; set; }

        /// <label>BOD</label>
        /// <description>BOD</description>
        [DataMember(Name="BOD")]
        public string BOD { get; set; }

        /// <label>ProductType</label>
        /// <description>ProductType</description>
        [DataMember(Name="ProductType")]
        public int? ProductType { get; set; }

        /// <label>DetectMethod</label>
        /// <description>DetectMethod</description>
        [DataMember(Name="DetectMethod")]
        public string DetectMethod { get; set; }

        /// <label>ProductBigSeriesOID</label>
        /// <description>ProductBigSeriesOID</description>
        [DataMember(Name="ProductBigSeriesOID")]
        public string ProductBigSeriesOid { get; set; }

        /// <label>Masl</label>
        /// <description>Masl</description>
        [DataMember(Name="Masl")]
        public string Masl { get; set; }

        /// <label>WarrantyNoCarepaq</label>
        /// <description>WarrantyNoCarepaq</description>
        [DataMember(Name="WarrantyNoCarepaq")]
        public string WarrantyNoCarepaq { get; set; }

        /// <label>ExtendWarrantyPw</label>
        /// <description>ExtendWarrantyPw</description>
        [DataMember(Name="ExtendWarrantyPw")]
        public string ExtendWarrantyPw { get; set; }

        /// <label>AfterEOS</label>
        /// <description>AfterEOS</description>
        [DataMember(Name="AfterEOS")]
        public string AfterEOS { get; set; }

        /// <label>UUID</label>
        /// <description>UUID</description>
        [DataMember(Name="UUID")]
        public string UUID { get; set; }

        /// <label>UUIDSrc</label>
        /// <description>UUIDSrc</description>
        [DataMember(Name="UUIDSrc")]
        public string UUIDSrc { get; set; }

        /// <label>OperatingSystem</label>
        /// <description>OperatingSystem</description>
        [DataMember(Name="OperatingSystem")]
        public string OperatingSystem { get; set; }

        /// <label>Manufacturer</label>
        /// <description>Manufacturer</description>
        [DataMember(Name="Manufacturer")]
        public string Manufacturer { get; set; }

        /// <label>IsHPProduct</label>
        /// <description>IsHPProduct</description>
        [DataMember(Name="IsHPProduct")]
        public bool? IsHPProduct { get; set; }

        /// <label>ProductLineGroup</label>
        /// <description>ProductLineGroup</description>
        [DataMember(Name="ProductLineGroup")]
        public string ProductLineGroup { get; set; }

        /// <label>WSD</label>
        /// <description>WSD</description>
        [DataMember(Name="WSD")]
        public string WSD { get; set; }

        /// <label>WED</label>
        /// <description>WED</description>
        [DataMember(Name="WED")]
        public string WED { get; set; }

        /// <label>CED</label>
        /// <description>CED</description>
        [DataMember(Name="CED")]
        public string CED { get; set; }

        /// <label>MsgCodes</label>
        /// <description>MsgCodes</description>
        [DataMember(Name="MsgCodes")]
        public string MsgCodes { get; set; }

        /// <label>UserCheckDate</label>
        /// <description>UserCheckDate</description>
        [DataMember(Name="UserCheckDate")]
        public string UserCheckDate { get; set; }

        /// <label>ImageLinkHR1</label>
        /// <description>ImageLinkHR1</description>
        [DataMember(Name="ImageLinkHR1")]
        public string ImageLinkHR1 { get; set; }

        /// <label>ImageLinkHR2</label>
        /// <description>ImageLinkHR2</description>
        [DataMember(Name="ImageLinkHR2")]
        public string ImageLinkHR2 { get; set; }

        /// <label>EOS</label>
        /// <description>EOS</description>
        [DataMember(Name="EOS")]
        public string EOS { get; set; }

        /// <label>SecondarySerialNumber</label>
        /// <description>SecondarySerialNumber</description>
        [DataMember(Name="SecondarySerialNumber")]
        public string SecondarySerialNumber { get; set; }

        /// <label>Preferred</label>
        /// <description>Preferred</description>
        [DataMember(Name="Preferred")]
        public bool? Preferred { get; set; }

        /// <label>Dynamic</label>
        /// <description>Dynamic</description>
        [DataMember(Name="Dynamic")]
        public string Dynamic { get; set; }

        /// <label>HPSAVersion</label>
        /// <description>HPSAVersion</description>
        [DataMember(Name="HPSAVersion")]
        public string HPSAVersion { get; set; }

        /// <label>SysID</label>
        /// <description>SysID</description>
        [DataMember(Name="SysID")]
        public string SysID { get; set; }
    }
}
