/*
 * Describes one device, linking its entitlement, properties, messages and updates. It derives from
 * BindableBase, but only DeviceProperty calls OnPropertyChanged. Listeners therefore see a
 * replaced DeviceProperty but not changes to the other, auto-implemented properties. The message
 * and update lists are not created by either constructor and stay null unless supplied.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

using IXVEVO.SupportAssistant.Engine;

namespace IXVEVO.ProfileService.Models 
{
    public class DeviceInterchange : BindableBase 
    {
        public DeviceInterchange(){}

        /// <summary>
        /// Assigns each argument through its property, so DeviceProperty goes through its notifying
        /// setter even during construction.
        /// </summary>
        public DeviceInterchange(System.DateTime? entitlementLastCheck = null, System.DateTime? updatesMessagesLastCheck = null, System.DateTime? updatesMessagesNextCheck = null, string deviceAdded = null, DeviceEntitlementInterchange deviceEntitlement = null, DevicePropertyInterchange deviceProperty = null, string serialNumber = null, int? deviceId = null, IList<DeviceMessageInterchange> deviceMessages = null, IList<DeviceUpdateInterchange> deviceUpdates = null)
        {
            EntitlementLastCheck = entitlementLastCheck;
            UpdatesMessagesLastCheck = updatesMessagesLastCheck;
            UpdatesMessagesNextCheck = updatesMessagesNextCheck;
            DeviceAdded = deviceAdded;
            DeviceEntitlement = deviceEntitlement;
            // With a non-null deviceProperty the backing field starts null, the values differ, and
            // OnPropertyChanged("DeviceProperty") fires once. With null, both sides are null and
            // the setter returns without notifying.
            DeviceProperty = deviceProperty;
            SerialNumber = serialNumber;
            DeviceId = deviceId;
            // The lists are stored by reference, not copied, so later changes the caller makes to
            // them show through here.
            DeviceMessages = deviceMessages;
            DeviceUpdates = deviceUpdates;
        }

        /// <label>EntitlementLastCheck</label>
        /// <description>EntitlementLastCheck</description>
        [DataMember(Name="EntitlementLastCheck")]
        public System.DateTime? EntitlementLastCheck { get; set; }

        /// <label>UpdatesMessagesLastCheck</label>
        /// <description>UpdatesMessagesLastCheck</description>
        [DataMember(Name="UpdatesMessagesLastCheck")]
        public System.DateTime? UpdatesMessagesLastCheck { get; set; }

        /// <label>UpdatesMessagesNextCheck</label>
        /// <description>UpdatesMessagesNextCheck</description>
        [DataMember(Name="UpdatesMessagesNextCheck")]
        public System.DateTime? UpdatesMessagesNextCheck { get; set; }

        /// <label>DeviceAdded</label>
        /// <description>DeviceAdded</description>
        [DataMember(Name="DeviceAdded")]
        public string DeviceAdded { get; set; }

        /// <label>DeviceEntitlement</label>
        /// <description>DeviceEntitlement</description>
        [DataMember(Name="DeviceEntitlement")]
        public DeviceEntitlementInterchange DeviceEntitlement { get; set; }

        /// <label>DeviceProperty</label>
        /// <description>DeviceProperty</description>
        [DataMember(Name="DeviceProperty")]
        public DevicePropertyInterchange DeviceProperty 
        {
            get { return _DeviceProperty; }
            set
            {
                // Skips both the store and the notification when the incoming value equals the
                // current one, so setting the same value again raises nothing.
                if (_DeviceProperty == value)
                    return;
                _DeviceProperty = value;
                // The name is passed as a string literal and must match the property name for
                // listeners that match on it, so renaming the property means updating this literal
                // too.
                OnPropertyChanged(@"DeviceProperty");
            }
        }
        /// <summary>
        /// Backing field for DeviceProperty; writing it directly bypasses the notification.
        /// </summary>
        private DevicePropertyInterchange _DeviceProperty;

        /// <label>SerialNumber</label>
        /// <description>SerialNumber</description>
        [DataMember(Name="SerialNumber")]
        public string SerialNumber { get; set; }

        /// <label>DeviceId</label>
        /// <description>DeviceId</description>
        [DataMember(Name="DeviceId")]
        public int? DeviceId { get; set; }

        /// <label>DeviceMessages</label>
        /// <description>List of DeviceMessages.</description>
        [DataMember(Name="DeviceMessages")]
        public IList<DeviceMessageInterchange> DeviceMessages { get; set; }

        /// <label>DeviceUpdates</label>
        /// <description>List of DeviceUpdates.</description>
        [DataMember(Name="DeviceUpdates")]
        public IList<DeviceUpdateInterchange> DeviceUpdates { get; set; }
    }
}
