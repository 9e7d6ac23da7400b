using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace DetectionInterop
{
    [DataContract]
    public class DeviceCollectionClass
    {
        private List<DeviceClass> _deviceList = null;

        public DeviceCollectionClass(List<DeviceClass> deviceList)
        {
            this._deviceList = deviceList;
        }

        [DataMember]
        public List<DeviceClass> DeviceList
        {
            get
            {
                return _deviceList;
            }
            private set
            {
                _deviceList = value;
            }
        }

        /// <summary>
        /// The number device in the list.
        /// </summary>
        public int Count
        {
            get
            {
                // A collection built with a null list reports 0 instead of throwing.
                if (_deviceList == null)
                {
                    return 0;
                }

                return _deviceList.Count;
            }
        }

        /// <summary>
        /// The index is 1-based, so 1 returns the first device. An index below 1 or above Count, or
        /// a null list, returns null.
        /// </summary>
        public DeviceClass this[int index]
        {
            get
            {
                if (this._deviceList == null)
                {
                    return null;
                }
                if (index >= 1 && index <= this._deviceList.Count)
                {
                    return this._deviceList[index-1];
                }

                return null;
            }
        }
    }
}
