/*
 * Enumerates USB printer interfaces through SetupAPI and turns them into DeviceClass records.
 * HPSetupDiDetection.Detect walks every interface of the USB print class and opens only those
 * whose path carries one of two vendor IDs. For each one it stores the device ID string returned
 * by DeviceIoControl together with the path. USBPrinterDetecter wraps this: Detect must run before
 * GetUSBPrinters, which otherwise finds no data and returns an empty list, and GetUSBPrinters
 * parses each ID string into key:value fields and looks up the port name in the registry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace DetectionInterop.USB
{
    /// <summary>
    /// Raw result per device. DeviceString is the whole 1024-byte output buffer decoded, zero
    /// padding included, and DevicePath is the SetupAPI interface path.
    /// </summary>
    class HP_DEVICE_DATA
    {
        public string DeviceString { get; set; }
        public string DevicePath { get; set; }

    }

    class HPSetupDiDetection
    {
        /// <summary>
        /// Size in bytes of the output buffer handed to DeviceIoControl.
        /// </summary>
        public const int MAX_DEVID_STRING = 1024;
        /// <summary>
        /// Null until Detect runs; each Detect replaces it with a new list.
        /// </summary>
        private List<HP_DEVICE_DATA> m_deviceDataList = null;

        #region APIs

        private static readonly Guid GUID_PRINTER_INSTALL_CLASS = new Guid(0x4D36E979, 0xE325, 0x11CE, 0xBF, 0xC1, 0x08, 0x00, 0x2B, 0xE1, 0x03, 0x18);
        /// <summary>
        /// Used both to build the device set and to enumerate interfaces in it. PortsKey in
        /// USBPrinterDetecter names the same GUID as text.
        /// </summary>
        private static readonly Guid GUID_DEVINTERFACE_USBPRINT = new Guid(0x28d78fad, 0x5a12, 0x11D1, 0xae, 0x5b, 0x00, 0x00, 0xf8, 0x03, 0xa8, 0xc2);

        private const uint DIGCF_PRESENT = 0x02;
        private const uint DIGCF_DEVICEINTERFACE = 0x00000010;
        private const int ERROR_INSUFFICIENT_BUFFER = 122;
        private const uint CR_SUCCESS = 0;
        private const int FILE_DEVICE_PARALLEL_PORT = 0x16;
        private const int METHOD_BUFFERED = 0;
        private const int FILE_ANY_ACCESS = 0;

        [DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        private static extern UInt32 CM_Get_Parent(out UInt32 pdnDevInst, UInt32 dnDevInst, UInt32 ulFlags);

        [DllImport("cfgmgr32.dll", CharSet = CharSet.Auto)]
        private static extern UInt32 CM_Get_Device_ID(UInt32 dnDevInst, string Buffer, UInt32 BufferLen, UInt32 ulFlags);

        [DllImport("cfgmgr32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        private static extern UInt32 CM_Get_Device_ID_Size(out UInt32 pulLen, UInt32 dnDevInst, UInt32 ulFlags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SetupDiGetClassDevs([In] [MarshalAs(UnmanagedType.LPStruct)]  Guid ClassGuid,
            string Enumerator, IntPtr hwndParent, uint Flags);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int SetupDiEnumDeviceInterfaces(IntPtr DeviceInfoSet, [In] IntPtr DeviceInfoData, [In][MarshalAs(UnmanagedType.LPStruct)] Guid InterfaceClassGuid, uint MemberIndex, ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData);
        
        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern int SetupDiGetDeviceInterfaceDetail(IntPtr DeviceInfoSet, [In] ref SP_DEVICE_INTERFACE_DATA DeviceInterfaceData, IntPtr DeviceInterfaceDetailData, uint DeviceInterfaceDetailDataSize, out uint RequiredSize, IntPtr DeviceInfoData);
        
        [DllImport("setupapi.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Auto)]
        private static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

        [DllImport("Kernel32.dll", SetLastError = true)]
        public static extern bool DeviceIoControl(
            System.IntPtr hDevice,
            int IoControlCode,
            byte[] InBuffer,
            int nInBufferSize,
            byte[] OutBuffer,
            int nOutBufferSize,
            out int pBytesReturned,
            IntPtr Overlapped
            );
        #endregion
    
        #region Structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid ClassGuid;
            public uint DevInst;
            public IntPtr Reserved;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SP_DEVICE_INTERFACE_DATA
        {
            public uint cbSize;
            public Guid InterfaceClassGuid;
            public uint Flags;
            public IntPtr Reserved;
        }

        /// <summary>
        /// Never marshalled whole. With Pack = 1 it only supplies the DevicePath offset, 4, right
        /// after the 32-bit cbSize.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Auto)]
        private struct SP_DEVICE_INTERFACE_DETAIL_DATA
        {
            public uint cbSize;
            public char DevicePath;   //This size varies depending on the string length. 
                                      // sizeof (DWORD) + size of TCHARs copied.
        }
        #endregion

        /// <summary>
        /// A failure on one interface skips it. An exception ends enumeration but keeps the devices
        /// found so far, and the finally releases the device set. A DllNotFoundException from the
        /// first call is thrown before the try and reaches the caller.
        /// </summary>
        internal void Detect()
        {
            m_deviceDataList = new List<HP_DEVICE_DATA>();
            
            // DIGCF_DEVICEINTERFACE makes the GUID an interface class; no enumerator or window is
            // given.
            IntPtr deviceInfoSet = SetupDiGetClassDevs(GUID_DEVINTERFACE_USBPRINT, null, IntPtr.Zero, DIGCF_DEVICEINTERFACE);
            if (deviceInfoSet.Equals(Kernel32.INVALID_HANDLE_VALUE))
            {
                return;
            }

            try
            {
                SP_DEVICE_INTERFACE_DATA _SP_DEVICE_INTERFACE_DATA = new SP_DEVICE_INTERFACE_DATA();
                _SP_DEVICE_INTERFACE_DATA.cbSize = (uint)(Marshal.SizeOf(typeof(SP_DEVICE_INTERFACE_DATA)));
                // Each call refills the same struct, and the loop ends when the API returns 0,
                // after the last interface or on error.
                for (uint memberIndex = 0; SetupDiEnumDeviceInterfaces(deviceInfoSet, IntPtr.Zero, GUID_DEVINTERFACE_USBPRINT, memberIndex, ref _SP_DEVICE_INTERFACE_DATA) != 0; memberIndex++)
                {
                    uint requiredSize = 0;

                    // Getting size of IO structure ...
                    SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref _SP_DEVICE_INTERFACE_DATA, IntPtr.Zero, 0, out requiredSize, IntPtr.Zero);

                    // The sizing call fails with a buffer-too-small error but still reports the
                    // size. A size of 0 means nothing was reported, and the interface is skipped.
                    if (requiredSize > 0)
                    {
                        // Go ahead and allocate the buffer.
                        IntPtr pDevInfoDetail = Marshal.AllocCoTaskMem((int)requiredSize);
                        try
                        {
                            // ... set size due to platform
                            switch (IntPtr.Size)
                            {
                                // cbSize must be the size of the fixed part of the detail struct
                                // as built for the platform, not the buffer size. On 32-bit that
                                // is 4 plus one character, 6 with Unicode; on 64-bit it is 8
                                // because of alignment padding.
                                case 4:
                                    Marshal.WriteInt32(pDevInfoDetail, 4 + Marshal.SystemDefaultCharSize);
                                    break;
                                case 8:
                                    Marshal.WriteInt32(pDevInfoDetail, 8);
                                    break;
                                // Thrown inside the try, so the outer catch ends Detect, and both
                                // finally blocks free the buffer and the set.
                                default:
                                    throw new NotSupportedException("Architecture not supported.");
                            }

                            // Get device path and open the device
                            if (SetupDiGetDeviceInterfaceDetail(deviceInfoSet, ref _SP_DEVICE_INTERFACE_DATA, pDevInfoDetail, requiredSize, out requiredSize, IntPtr.Zero) != 0)
                            {
                                // The path starts 4 bytes into the buffer and is read as a
                                // null-terminated string in the platform's character set.
                                string path = Marshal.PtrToStringAuto(new IntPtr(pDevInfoDetail.ToInt64() + Marshal.OffsetOf(typeof(SP_DEVICE_INTERFACE_DETAIL_DATA), "DevicePath").ToInt64()));

                                // The path is lowercased before the test, so either case of the
                                // two USB vendor IDs matches. Other devices are never opened.
                                if (path.ToLowerInvariant().Contains("vid_03f0") || path.ToLowerInvariant().Contains("vid_04e8"))
                                {
                                    // Opens with read access and no sharing. If the open fails,
                                    // the handle is invalid and the device is skipped.
                                    IntPtr deviceHandle = Kernel32.CreateFile(path, (UInt32)FileAccess.GenericRead, 0, IntPtr.Zero, (int)CreationDisposition.OpenExisting, 0, IntPtr.Zero);
                                    if (!deviceHandle.Equals(Kernel32.INVALID_HANDLE_VALUE))
                                    {
                                        int bytesReturn = 0;
                                        byte[] outputBuffer = new byte[MAX_DEVID_STRING];

                                        // Built with the standard CTL_CODE layout: (0x16 << 16) |
                                        // (0 << 14) | (3 << 2) | 0 = 0x16000C.
                                        int IOCTL_GET_DEVICE_ID = (FILE_DEVICE_PARALLEL_PORT << 16) | (FILE_ANY_ACCESS << 14) | (3 << 2) | METHOD_BUFFERED;
                                        bool result = DeviceIoControl(deviceHandle, IOCTL_GET_DEVICE_ID, null, 0, outputBuffer, MAX_DEVID_STRING, out bytesReturn, IntPtr.Zero);
                                        // A failed call adds nothing; the handle is closed either
                                        // way.
                                        if(result)
                                        {
                                            HP_DEVICE_DATA data = new HP_DEVICE_DATA();
                                            // All 1024 bytes are decoded, not only bytesReturn, so
                                            // the string ends in zero characters that
                                            // GetUSBPrinters trims.
                                            data.DeviceString = Encoding.UTF8.GetString(outputBuffer);
                                            data.DevicePath = path;
                                            m_deviceDataList.Add(data);
                                        }
                                        Kernel32.CloseHandle(deviceHandle);

                                    }
                                }
                            }
                        }
                        finally
                        {
                            Marshal.FreeCoTaskMem(pDevInfoDetail);
                        }
                    }
                }
            }
            catch (Exception)
            {
                return;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(deviceInfoSet);
            }
        }

        /// <summary>
        /// Case-insensitive substring search over device paths. Returns the first matching index or
        /// -1, and searchString must not be null.
        /// </summary>
        internal int FindDeviceIndex(string searchString)
        {
            if (this.m_deviceDataList == null)
            {
                return -1;
            }

            if (m_deviceDataList.Count == 0)
            {
                return -1;
            }

            for (int i = 0; i < this.m_deviceDataList.Count; i++)
            {
                string deviceString = this.m_deviceDataList[i].DevicePath;
                if (!string.IsNullOrEmpty(deviceString) && deviceString.ToLowerInvariant().Contains(searchString.ToLowerInvariant()))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A negative index gives null. An index at or above DeviceCount is not checked here and
        /// throws from the list.
        /// </summary>
        internal HP_DEVICE_DATA DeviceData(int index)
        {
            if (index >= 0)
            {
                return this.m_deviceDataList[index];
            }

            return null;
        }


        /// <summary>
        /// Return the number of device that are detected. 0 is returned if no device detected.
        /// </summary>
        /// <returns></returns>
        internal int DeviceCount()
        {
            // Also 0 before Detect has run, when the list is still null.
            if (m_deviceDataList == null)
            {
                return 0;
            }

            if (m_deviceDataList.Count == 0)
            {
                return 0;
            }

            return m_deviceDataList.Count;
        }
    }

    /// <summary>
    /// The USB printers of this PC: HPSetupDiDetection's device data turned into DeviceClass
    /// records. The port name (USB001…) is kept in IpAddress, where the default-printer check
    /// compares the default printer's port with it.
    /// </summary>
    class USBPrinterDetecter
    {
        /// <summary>
        /// Registry key of the USB print interface class; GetPortName appends the interface's own
        /// key name to it.
        /// </summary>
        private const string PortsKey = @"SYSTEM\CurrentControlSet\Control\DeviceClasses\{28d78fad-5a12-11d1-ae5b-0000f803a8c2}\";
        private readonly HPSetupDiDetection _detection = new HPSetupDiDetection();

        /// <summary>
        /// Only DllNotFoundException is caught here; other errors during enumeration are handled
        /// inside HPSetupDiDetection.Detect.
        /// </summary>
        public void Detect()
        {
            try
            {
                _detection.Detect();
            }
            catch (DllNotFoundException)
            {
                // A host without setupapi has no USB printer to enumerate.
            }
        }

        /// <summary>
        /// Builds one record per stored device, in enumeration order. SerialNumber, HostName and
        /// ModelNumber are left unset, and DetectSync fills SerialNumber afterwards.
        /// </summary>
        public List<DeviceClass> GetUSBPrinters()
        {
            var printers = new List<DeviceClass>();
            for (int i = 0; i < _detection.DeviceCount(); i++)
            {
                HP_DEVICE_DATA data = _detection.DeviceData(i);
                var id = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Zero characters are trimmed from both ends before splitting on ';'. For example,
                // "MFG:Maker;MDL:M 1;" gives two fields and an empty one.
                foreach (string field in data.DeviceString.Trim('\0').Split(';'))
                {
                    int colon = field.IndexOf(':');
                    // A field without a colon, or one starting with a colon, is skipped, which
                    // drops the trailing empty field.
                    if (colon > 0)
                    {
                        // Only the letters of a key are kept, so stray spaces or bytes before the
                        // first key do not hide it. Values are trimmed, and a repeated key keeps
                        // its last value.
                        id[new string(field.Substring(0, colon).Where(char.IsLetter).ToArray())] = field.Substring(colon + 1).Trim();
                    }
                }
                // Takes the vid_xxxx&pid_xxxx part of the path in the path's own case, or null
                // when it is absent.
                Match vidPid = Regex.Match(data.DevicePath, @"vid_[0-9a-f]{4}&pid_[0-9a-f]{4}", RegexOptions.IgnoreCase);
                printers.Add(new DeviceClass
                {
                    DetectMethod = "USB",
                    DeviceType = Field(id, "CLS", "CLASS"),
                    DeviceManufacturer = Field(id, "MFG", "MANUFACTURER"),
                    ModelName = Field(id, "MDL", "MODEL"),
                    FullSerialNumber = Field(id, "SN", "SERN", "SERIALNUMBER"),
                    VidPid = vidPid.Success ? vidPid.Value : null,
                    IpAddress = GetPortName(data.DevicePath)
                });
            }
            return printers;
        }

        /// <summary>
        /// Returns the value of the first key present, in the order given. FirstOrDefault stops at
        /// the first TryGetValue that succeeds, and a failing TryGetValue sets value to null, so no
        /// match gives null.
        /// </summary>
        private static string Field(Dictionary<string, string> id, params string[] keys)
        {
            string value = null;
            keys.FirstOrDefault(k => id.TryGetValue(k, out value));
            return value;
        }

        /// <summary>
        /// The port of the interface, from its "Device Parameters" key: Base Name and Port Number,
        /// e.g. "USB" and 1 give "USB001".
        /// </summary>
        private static string GetPortName(string devicePath)
        {
            string keyName = PortsKey + "##?#" + devicePath.Substring(4) + @"\#\Device Parameters";
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName))
            {
                // Without the key or a Port Number there is no port name, and the record can then
                // never match the default printer's port.
                if (key == null || key.GetValue("Port Number") == null)
                {
                    return null;
                }
                // Base Name defaults to USB, and D3 pads the number to three digits, so 12 gives
                // USB012.
                return (string)key.GetValue("Base Name", "USB") + Convert.ToInt32(key.GetValue("Port Number")).ToString("D3");
            }
        }
    }
}
