/*
 * Represents one software update tied to a device, with its identity, version, size, text, link
 * and a history of status changes. Size is a nullable double paired with a separate SizeUnit
 * string, so the number means nothing without its unit, and DateSaved stays a string. Severity,
 * Type, Source and SPState are nullable integers with no meanings or ranges defined here.
 * StatusHistory holds DeviceUpdateStatusHistoryInterchange entries.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace IXVEVO.ProfileService.Models 
{
    public class DeviceUpdateInterchange 
    {
        /// <summary>
        /// Leaves every member null, including the StatusHistory list.
        /// </summary>
        public DeviceUpdateInterchange(){}

        /// <summary>
        /// All fifteen parameters are optional. The SPState value is passed as sPState, and named
        /// calls must use that spelling.
        /// </summary>
        public DeviceUpdateInterchange(double? size = null, bool? isDeleted = null, string softwareId = null, string sizeUnit = null, string version = null, int? severity = null, int? type = null, int? source = null, string helpUrl = null, string title = null, string description = null, string dateSaved = null, string associatedDevice = null, int? sPState = null, IList<DeviceUpdateStatusHistoryInterchange> statusHistory = null)
        {
            // Size is stored with no unit conversion or rounding. For example, a size of 1.5 with
            // unit "MB" keeps those two values apart exactly as given, and any conversion between
            // units is up to the reader.
            Size = size;
            IsDeleted = isDeleted;
            SoftwareId = softwareId;
            SizeUnit = sizeUnit;
            // Version is kept as a string, so comparing two versions needs parsing; plain text
            // order puts "10.0" before "9.0".
            Version = version;
            Severity = severity;
            Type = type;
            Source = source;
            HelpUrl = helpUrl;
            Title = title;
            Description = description;
            DateSaved = dateSaved;
            // AssociatedDevice is a string with no link to the DeviceInterchange object that holds
            // this update, and nothing here checks that it matches that device.
            AssociatedDevice = associatedDevice;
            SPState = sPState;
            // The history list is stored by reference, so the caller's list and this object share
            // it.
            StatusHistory = statusHistory;
        }

        /// <label>Size</label>
        /// <description>Size</description>
        [DataMember(Name="Size")]
        public double? Size { get; set; }

        /// <label>IsDeleted</label>
        /// <description>IsDeleted</description>
        [DataMember(Name="IsDeleted")]
        public bool? IsDeleted { get; set; }

        /// <label>SoftwareId</label>
        /// <description>SoftwareId</description>
        [DataMember(Name="SoftwareId")]
        public string SoftwareId { get; set; }

        /// <label>SizeUnit</label>
        /// <description>SizeUnit</description>
        [DataMember(Name="SizeUnit")]
        public string SizeUnit { get; set; }

        /// <label>Version</label>
        /// <description>Version</description>
        [DataMember(Name="Version")]
        public string Version { get; set; }

        /// <label>Severity</label>
        /// <description>Severity</description>
        [DataMember(Name="Severity")]
        public int? Severity { get; set; }

        /// <label>Type</label>
        /// <description>Type</description>
        [DataMember(Name="Type")]
        public int? Type { get; set; }

        /// <label>Source</label>
        /// <description>Source</description>
        [DataMember(Name="Source")]
        public int? Source { get; set; }

        /// <label>HelpUrl</label>
        /// <description>HelpUrl</description>
        [DataMember(Name="HelpUrl")]
        public string HelpUrl { get; set; }

        /// <label>Title</label>
        /// <description>Title</description>
        [DataMember(Name="Title")]
        public string Title { get; set; }

        /// <label>Description</label>
        /// <description>Description</description>
        [DataMember(Name="Description")]
        public string Description { get; set; }

        /// <label>DateSaved</label>
        /// <description>DateSaved</description>
        [DataMember(Name="DateSaved")]
        public string DateSaved { get; set; }

        /// <label>AssociatedDevice</label>
        /// <description>AssociatedDevice</description>
        [DataMember(Name="AssociatedDevice")]
        public string AssociatedDevice { get; set; }

        /// <label>SPState</label>
        /// <description>SPState</description>
        [DataMember(Name="SPState")]
        public int? SPState { get; set; }

        /// <label>StatusHistory</label>
        /// <description>List of DeviceUpdateStatusHistory for Device Updates.</description>
        [DataMember(Name="StatusHistory")]
        public IList<DeviceUpdateStatusHistoryInterchange> StatusHistory { get; set; }

    }
}
