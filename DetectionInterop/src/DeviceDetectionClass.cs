/*
 * Finds printers on USB and on the network and returns them as one DeviceCollectionClass, with at
 * most one record marked as the Windows default. DetectSync enumerates USB devices first and
 * copies the timeout settings, in seconds times 1000, into ConfigurationHelper. It then starts a
 * DiscoveryFacade run and blocks on an AutoResetEvent until HPSADiscoveryObject hands its
 * collected tickets to DiscoveryComplete, while an optional timer calls CancelDetection once
 * MaximumTimeOut elapses. USB records come first in the result. The default flag is sought among
 * them by port name first, and only if none matches is a chain of name, registry and model tests
 * run over the network records.
 */
using DetectionInterop.USB;
using HP.Imaging.Wjp.Sdk.Core.Framework;
using HP.IndependentDiscovery;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;

namespace DetectionInterop
{
    public class DeviceDetectionClass
    {
        /// <summary>
        /// Kept for the instance's lifetime, because Detect fills it before network discovery and
        /// GetUSBPrinters reads the same data after discovery ends.
        /// </summary>
        private USBPrinterDetecter m_USBPrinterDetecter = new USBPrinterDetecter();
        private static ITracer _tracer = InstrumentationFactory.CreateTracer(typeof(DeviceDetectionClass));
        /// <summary>
        /// Set by DiscoveryComplete on the discovery callback's thread. Being auto-reset, it clears
        /// as DetectSync wakes, so each run waits for its own completion.
        /// </summary>
        private AutoResetEvent _completeEvent = new AutoResetEvent(false);

        /// <summary>
        /// These three are seconds. DetectSync multiplies them by 1000 for ConfigurationHelper, so
        /// the 2 here becomes 2000.
        /// </summary>
        private int _wsReceiveTimeout = 1; // 1s
        private int _slpMulticastTimeout = 2; //2s
        private int _ipBroadcastTimeout = 1; //1s

        /// <summary>
        /// Set the maximum time of detection. If time is out, the detecion is stopped.
        /// Set 0 means not time check
        /// </summary>
        public int MaximumTimeOut { get; set; }

        /// <summary>
        /// Default is 1s
        /// </summary>
        public int WSReceiveTimeout
        {
            get
            {
                return _wsReceiveTimeout;
            }
            set
            {
                _wsReceiveTimeout = value;
            }
        }


        /// <summary>
        /// Default is 2s
        /// </summary>
        public int SLPMulticastTimeout
        {
            get
            {
                return _slpMulticastTimeout;
            }
            set
            {
                _slpMulticastTimeout = value;
            }
        }

        /// <summary>
        /// A count, not a time, so it is passed to ConfigurationHelper unscaled. It is 0 unless
        /// set, since its field has no initializer.
        /// </summary>
        public int IPBroadcastRetries
        {
            get
            {
                return _ipBroadcastRetries;
            }
            set
            {
                _ipBroadcastRetries = value;
            }
        }

        /// <summary>
        /// Default is 1s
        /// </summary>
        public int IPBroadcastTimeout
        {
            get
            {
                return _ipBroadcastTimeout;
            }
            set
            {
                _ipBroadcastTimeout = value;
            }
        }

        /// <summary>
        /// Signature of the callback HPSADiscoveryObject calls when discovery ends, passing every
        /// ticket it gathered.
        /// </summary>
        internal delegate void DiscoveryCompleteDelegate(List<PrinterIdentificationTicket> tickets);
        /// <summary>
        /// Written by DiscoveryComplete and read by DetectSync after the wait; it stays null until
        /// the first completion.
        /// </summary>
        private List<PrinterIdentificationTicket> _tickets = null;
        /// <summary>
        /// Created only when MaximumTimeOut is positive; otherwise it stays null and the wait has
        /// no limit.
        /// </summary>
        private System.Timers.Timer _timeoutTimer;

        private int _ipBroadcastRetries;

        /// <summary>
        /// Returns null if any step throws, as opposed to an empty collection when nothing is
        /// found. The timeout properties must be set before the call, because their values are
        /// copied into ConfigurationHelper here.
        /// </summary>
        public DeviceCollectionClass DetectSync()
        {
            try
            {
                _tracer.Debug("DetectSync() - ENTRY");
               
                if (MaximumTimeOut > 0)
                {
                    _tracer.Debug("DetectSync() - Timeout: " + MaximumTimeOut.ToString() + "s");
                    _timeoutTimer = new System.Timers.Timer();
                    // Interval is in milliseconds, so a MaximumTimeOut of 30 gives 30000. With
                    // AutoReset off, the timer fires at most once.
                    _timeoutTimer.Interval = MaximumTimeOut * 1000;
                    _timeoutTimer.AutoReset = false;
                    _timeoutTimer.Elapsed += new ElapsedEventHandler(_timeoutTimer_Elapsed);
                    _timeoutTimer.Start();
                }

                // Detect USB printers
                m_USBPrinterDetecter.Detect();

                // The helper's values are written before StartDiscovery so that this run uses
                // them.
                ConfigurationHelper helper = ConfigurationHelper.Instance;
                helper.WSReceiveTimeout = _wsReceiveTimeout * 1000;
                helper.SLPMulticastTimeout = _slpMulticastTimeout * 1000;
                helper.IPBroadcastRetries = _ipBroadcastRetries;
                helper.IPBroadcastTimeout = _ipBroadcastTimeout * 1000;

                DiscoveryCredentials credentials = new DiscoveryCredentials();
                credentials.snmpV1credentials = new string[]{};
                credentials.snmpV3credentials = new SnmpV3Credential[]{};

                // The discovery object buffers tickets and calls DiscoveryComplete here when the
                // run ends; that call is what releases the wait below.
                HPSADiscoveryObject discoveryObject = new HPSADiscoveryObject(DiscoveryComplete);
                DiscoveryFacade facade = new DiscoveryFacade();
                facade.NotificationSlice = 100;
                facade.ThreadPoolSize = 512;
                facade.OneWattCheckNeeded = false;
                facade.RefreshConfigurationItems = false;

                facade.EnablePCConnectDiscovery = true;

                Guid discoveryId = Guid.NewGuid();
                facade.StartDiscovery(discoveryId, "", true, 1, credentials, discoveryObject);

                // Blocks with no timeout of its own. The timer only cancels discovery, and the
                // wait ends only when DiscoveryComplete sets the event.
                _completeEvent.WaitOne();

                // Stopping the timer once discovery is done keeps it from calling
                // CancelAllDiscovery later.
                if (_timeoutTimer != null)
                {
                    _tracer.Debug("DetectSync() - Detection finished. Stop timeout timer. ");
                    _timeoutTimer.Stop();
                }

                List<DeviceClass> deviceList = new List<DeviceClass>();
                bool usbPrinterIsDefault = false;
                List<DeviceClass> usbPrinterList = m_USBPrinterDetecter.GetUSBPrinters();
                if (usbPrinterList != null && usbPrinterList.Count > 0)
                {
                    for (int i = 0; i < usbPrinterList.Count; i++)
                    {
                        _tracer.Debug("DetectSync() - Detected USB printer: " + usbPrinterList[i].FullSerialNumber);
                        // SerialNumber keeps the first ten characters, so a 12-character serial
                        // loses its last two.
                        usbPrinterList[i].SerialNumber = FormatSerialNumber(usbPrinterList[i].FullSerialNumber);
                    }

                    // True when the Windows default printer's port equals one USB record's port
                    // name; that record is the one flagged.
                    usbPrinterIsDefault = SetDefaultPrinterForUSBPrinters(ref usbPrinterList);
                    deviceList.AddRange(usbPrinterList);
                }
                 // Null when no completion delivered tickets, in which case no network records are
                 // added.
                 List<DeviceClass> networkPrinterList = GetDeviceList(_tickets);
                if (networkPrinterList != null && networkPrinterList.Count > 0)
                {
                    // Only one record is ever flagged: network matching is skipped once a USB
                    // printer is the default.
                    if (!usbPrinterIsDefault)
                    {
                        SetDefaultPrinterForNetworkPrinters(ref networkPrinterList);
                    }

                    deviceList.AddRange(networkPrinterList);
                }

                return new DeviceCollectionClass(deviceList);
            }
            catch(Exception e)
            {
                _tracer.Debug("DetectSync() - Exception: " + e.Message);
            }
            return null;
        }

        /// <summary>
        /// Calls CancelAllDiscovery on a new facade rather than the one DetectSync used. Only
        /// EAPDiscoveryException is caught; any other exception reaches the caller.
        /// </summary>
        public void CancelDetection()
        {
            try
            {
                _tracer.Debug("CancelDetection() - ENTRY");

                DiscoveryFacade facade = new DiscoveryFacade();
                facade.CancelAllDiscovery();
            }
            catch (EAPDiscoveryException e)
            {
                _tracer.Debug("CancelDetection() - EAPDiscoveryException: " + e.Message);
            } 
        }

        /// <summary>
        /// Raised on a thread-pool thread by System.Timers.Timer while DetectSync is still blocked
        /// in its wait.
        /// </summary>
        private void _timeoutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _tracer.Debug("_timeoutTimer_Elapsed() - Timeout fired");
            CancelDetection();
        }

        /// <summary>
        /// Tickets are stored before the event is set so that DetectSync reads them once it wakes.
        /// Swapping these two lines could let it read a stale or null list.
        /// </summary>
        private void DiscoveryComplete(List<PrinterIdentificationTicket> tickets)
        {
            this._tickets = tickets;
            _completeEvent.Set();
        }       

        /// <summary>
        /// Maps each ticket to a DeviceClass in ticket order, leaving VidPid unset and
        /// IsDefaultPrinter false until the default search. A null list gives null, and an empty
        /// one gives an empty list.
        /// </summary>
        private List<DeviceClass> GetDeviceList(List<PrinterIdentificationTicket> tickets)
        {
            _tracer.Debug("GetDeviceList() - ENTRY");

            if (tickets == null)
            {
                return null;
            }

            List<DeviceClass> list = new List<DeviceClass>();
            foreach (PrinterIdentificationTicket ticket in tickets)
            {
                DeviceClass device = new DeviceClass();
                device.DetectMethod = ticket.LastDetectMethod;
                device.DeviceType = ticket.DeviceType;
                device.FullSerialNumber = ticket.SerialNumber;
                device.IpAddress = ticket.IPv4Address;
                device.HostName = ticket.HostName;
                device.IsDefaultPrinter = false;
                device.ModelName = ticket.ModelName;
                device.ModelNumber = ticket.ModelNumber;
                device.SerialNumber = FormatSerialNumber(ticket.SerialNumber);
                device.DeviceManufacturer = ticket.DeviceManufacturer;
                list.Add(device);
                _tracer.Debug("GetDeviceList() - " + device.SerialNumber);
            }

            return list;
        }

        /// <summary>
        /// Null or empty input gives an empty string. Longer values are cut to ten characters, so
        /// "ABCDEFGHIJKL" becomes "ABCDEFGHIJ"; ten or fewer characters pass unchanged.
        /// </summary>
        internal static string FormatSerialNumber(string serialNumber)
        {
            if (string.IsNullOrEmpty(serialNumber))
            {
                return "";
            }

            if (serialNumber.Length > 10)
            {
                return serialNumber.Substring(0, 10);
            }

            return serialNumber;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Auto, SetLastError = true)]
        static extern bool GetDefaultPrinter(StringBuilder pszBuffer, ref int pcchBuffer);

        /// <summary>
        /// Compares the default printer's port, as WMI reports it, case-insensitively with each USB
        /// record's IpAddress, which holds port names such as USB001. It flags the first match and
        /// returns true, or returns false when the port is empty or unmatched.
        /// </summary>
        private static bool SetDefaultPrinterForUSBPrinters(ref List<DeviceClass> usbPrinterList)
        {
            string defaultPrinterPort = GetDefaultPrinterPort();

            if (string.IsNullOrEmpty(defaultPrinterPort))
            {
                return false;
            }

            for (int i = 0; i < usbPrinterList.Count; i++)
            {
                if (string.Compare(defaultPrinterPort, usbPrinterList[i].IpAddress, true) == 0)
                {
                    _tracer.Debug("[SetDefaultPrinterForUSBPrinters] Set IsDefaultPrinter to true for USB printer " + usbPrinterList[i].SerialNumber);
                    usbPrinterList[i].IsDefaultPrinter = true;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Runs tests in a fixed order and flags the first record that passes one: host name inside
        /// the default printer's name; the PrinterDriverData registry value; the IP or host name of
        /// the default printer's TCP/IP port; model name containment either way; the digit-bearing
        /// model token; a numeric range from that token. Within each test, list order decides.
        /// Returns false when the default name is empty or no test matches.
        /// </summary>
        private static bool SetDefaultPrinterForNetworkPrinters(ref List<DeviceClass> deviceList)
        {
            string defaultPrinterName = GetDefaultPrinterName();

            if (string.IsNullOrEmpty(defaultPrinterName))
            {
                return false;
            }

            for (int i = 0; i < deviceList.Count; i++)
            {
                // A case-insensitive substring test, so a default named "Desk on srv1" matches a
                // record whose HostName is "srv1".
                if (!string.IsNullOrEmpty(deviceList[i].HostName) && defaultPrinterName.ToLowerInvariant().Contains(deviceList[i].HostName.ToLowerInvariant()))
                {
                    _tracer.Debug("[SetDefaultPrinterForNetworkPrinters] By compare host name, set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                    deviceList[i].IsDefaultPrinter = true;
                    return true;
                }
            }

            // Opens the printer's own key under the machine's Printers list. This is null when no
            // such key exists, and the registry test is then skipped.
            RegistryKey printerRegisterKey = Registry.LocalMachine.OpenSubKey(
	            @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + defaultPrinterName + @"\PrinterDriverData"
	            );

            if(printerRegisterKey != null)
            {
                // The value is tested by containment against both IP and host name, so it may hold
                // either, or extra text around them; an IP must stand whole, not inside a longer one.
                string printerIP = (string)printerRegisterKey.GetValue("HPEWSIPAddress", string.Empty);
                // Closed right after the read, since only the string is needed below.
                printerRegisterKey.Close();
                if (!string.IsNullOrEmpty(printerIP))
                {
                    for (int i = 0; i < deviceList.Count; i++)
                    {
                        if (!string.IsNullOrEmpty(deviceList[i].IpAddress) && Regex.IsMatch(printerIP, @"(?<![\w.])" + Regex.Escape(deviceList[i].IpAddress) + @"(?![\w.])"))
                        {
                            _tracer.Debug("[SetDefaultPrinterForNetworkPrinters] By compare IP in HPEWSIPAddress, set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                            deviceList[i].IsDefaultPrinter = true;
                            return true;
                        }

                        // Tested in the same pass as the IP, so an earlier record matching by host
                        // name wins over a later one matching by IP.
                        if (!string.IsNullOrEmpty(deviceList[i].HostName))
                        {
                            if (printerIP.ToLowerInvariant().Contains(deviceList[i].HostName.ToLowerInvariant()))
                            {
                                _tracer.Debug("[SetDefaultPrinterForNetworkPrinters] By compare IP in HPEWSIPAddress, set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                                deviceList[i].IsDefaultPrinter = true;
                                return true;
                            }
                        }
                    }
                }
            }

            string ipAddress = string.Empty;
            string hostName = string.Empty;
            // True only when the port's registry key holds a non-empty IP or host name.
            if (GetDefaultPrinterAddress(ref ipAddress, ref hostName))
            {
                for (int i = 0; i < deviceList.Count; i++)
                {
                    // When an IP was read, only the IP is compared. The host name is used only
                    // when the IP is empty, and it is then non-empty because the call returned
                    // true.
                    if (!string.IsNullOrEmpty(ipAddress))
                    {
                        if (string.Compare(ipAddress, deviceList[i].IpAddress, true) == 0)
                        {
                            _tracer.Debug("[SetDefaultPrinterForNetworkPrinters] By compare IP, set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                            deviceList[i].IsDefaultPrinter = true;
                            return true;
                        }
                    }
                    else
                    {
                        if (string.Compare(hostName, deviceList[i].HostName, true) == 0)
                        {
                            _tracer.Debug("[Default printer] By compare host name, set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                            deviceList[i].IsDefaultPrinter = true;
                            return true;
                        }
                    }
                }
            }

            for(int i = 0; i < deviceList.Count; i++)
            {
                string modelName = deviceList[i].ModelName;
                if(!string.IsNullOrEmpty(modelName))
                {
                    modelName = modelName.ToLowerInvariant();
                    // Either string may contain the other: model "Model X200" matches default
                    // "Model X200 (Office)", and model "Model X200 Series Plus" matches default
                    // "Model X200 Series".
                    if (defaultPrinterName.ToLowerInvariant().Contains(modelName) || modelName.Contains(defaultPrinterName.ToLowerInvariant()))
                    {
                        _tracer.Debug("[SetDefaultPrinterForNetworkPrinters] By compare model name, set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                        deviceList[i].IsDefaultPrinter = true;
                        return true;
                    }
                }
            }

            // Takes the first space-separated token holding a digit, such as "X200" from "Model
            // X200 Series". It is empty when there is none, which skips the last two tests.
            string numberPart = GetNumberPartFromModelName(defaultPrinterName);
            if (!string.IsNullOrEmpty(numberPart))
            {
                for (int i = 0; i < deviceList.Count; i++)
                {
                    string deviceNumberPart = GetNumberPartFromModelName(deviceList[i].ModelName);
                    // Case-insensitive token equality. A record without a digit token yields an
                    // empty string and cannot match the non-empty token here.
                    if (string.Compare(numberPart, deviceNumberPart, true) == 0)
                    {
                        _tracer.Debug("[SetDefaultPrinterForNetworkPrinters] By compare number part in model name, Set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                        deviceList[i].IsDefaultPrinter = true;
                        return true;
                    }
                }

                // Uses the first two digit runs of the token as a range. For the token "100-200",
                // a device whose token's first number is 150 matches. With only one digit run,
                // the second is "" and Convert.ToInt32 throws, so this step is skipped.
                try
                {
                    string firstDigits = Regex.Match(numberPart, @"\d+").Value;
                    // The search for the second digit run starts just after the first occurrence
                    // of the first run. For "100-200" that is index 3, leaving "-200".
                    int firstDigitsEnd = numberPart.IndexOf(firstDigits) + firstDigits.Length;
                    string secondDigits = Regex.Match(numberPart.Substring(firstDigitsEnd), @"\d+").Value;

                    int number1 = Convert.ToInt32(firstDigits);
                    int number2 = Convert.ToInt32(secondDigits);

                    for (int i = 0; i < deviceList.Count; i++)
                    {
                        try
                        {
                            // A record whose model has no digits throws on the empty match, and
                            // the inner catch skips just that record.
                            int deviceNumber = Convert.ToInt32(Regex.Match(GetNumberPartFromModelName(deviceList[i].ModelName), @"\d+").Value);
                            // The bounds may come in either order, so "200-100" also covers 150.
                            if ((number1 <= deviceNumber && deviceNumber <= number2) || (number2 <= deviceNumber && deviceNumber <= number1))
                            {
                                _tracer.Debug("[SetDefaultPrinterForNetworkPrinters] By compare number range, Set IsDefaultPrinter to true for printer " + deviceList[i].SerialNumber);
                                deviceList[i].IsDefaultPrinter = true;
                                return true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                catch (Exception e)
                {
                    _tracer.Debug("SetDefaultPrinterForNetworkPrinters() - Exception: " + e.Message);
                }
            }

            return false;
        }

        /// <summary>
        /// Splits on single spaces only, so tabs stay inside a token. Null or empty input gives an
        /// empty string.
        /// </summary>
        private static string GetNumberPartFromModelName(string modelName)
        {
            if (string.IsNullOrEmpty(modelName))
            {
                return string.Empty;
            }

            string[] parts = modelName.Split(new char[] { ' ' });
            foreach (string part in parts)
            {
                if (part.Any(char.IsDigit))
                {
                    return part;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Get the default printer address.
        /// Address should be get from registry directly.
        /// Because GetDefaultPrinter API may get a virtual default printer which address is default printer.
        /// </summary>
        /// <param name="ipAddress"></param>
        /// <param name="hostName"></param>
        /// <returns></returns>
        private static bool GetDefaultPrinterAddress(ref string ipAddress, ref string hostName)
        {
            try
            {
                // The port comes from the WMI lookup. An empty port means no default printer port
                // was found, and the method returns false.
                string port = GetDefaultPrinterPort();
                _tracer.Debug("[GetDefaultPrinterAddress] Default printer port: " + port);
                if (string.IsNullOrEmpty(port))
                {
                    return false;
                }

                // The port's entry is sought under the Standard TCP/IP Port monitor first, then at
                // the same path under the second monitor key. The first key found supplies both
                // values.
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(
                     @"SYSTEM\CurrentControlSet\Control\Print\Monitors\Standard TCP/IP Port\Ports\" + port);

                if (registryKey == null)
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Control\Print\Monitors\HP Standard TCP/IP Port\Ports\" + port);
                }

                if (registryKey == null)
                {
                    return false;
                }

                // Read without expanding environment names. A missing value becomes an empty
                // string, so the ref arguments are overwritten even when the method then returns
                // false.
                ipAddress = (string)registryKey.GetValue("IPAddress", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                hostName = (string)registryKey.GetValue("HostName", string.Empty, RegistryValueOptions.DoNotExpandEnvironmentNames);
                registryKey.Close();

                _tracer.Debug("[GetDefaultPrinterAddress] IPAddress : " + ipAddress);
                _tracer.Debug("[GetDefaultPrinterAddress] HostName : " + hostName);

                // True if either value is non-empty; the caller tells which by checking the IP
                // first.
                if (!string.IsNullOrEmpty(ipAddress) || !string.IsNullOrEmpty(hostName))
                {
                    return true;
                }

            }
            catch (Exception e)
            {
                // Any exception, such as a registry access failure, makes the method return false.
                _tracer.Debug("GetDefaultPrinterAddress() - Exception: " + e.Message);
            }

            return false;
        }

        private static string GetDefaultPrinterPort()
        {
            // Stays empty when no printer matches or WMI is unavailable.
            string port = string.Empty;

            string defaultPrinterName = GetDefaultPrinterName();
            _tracer.Debug("[GetDefaultPrinterPort] Default printer name: " + defaultPrinterName);
            // Backslashes and single quotes are escaped for the quoted WQL literal so a name
            // cannot end the quote early; for example, Desk's becomes Desk\'s.
            string escapedPrinterName = defaultPrinterName.Replace("\\", "\\\\").Replace("'", "\\'");
            try
            {
                // LIKE '%name' matches any printer whose name ends with the default name, so
                // "\\srv\Desk" is found for "Desk".
                using (System.Management.ManagementObjectSearcher ps_objSearcher = new System.Management.ManagementObjectSearcher(String.Format("SELECT * from Win32_Printer WHERE Name LIKE '%{0}'", escapedPrinterName)))
                {
                    using (System.Management.ManagementObjectCollection objCollection = ps_objSearcher.Get())
                    {
                        try
                        {
                            // When several printers match, the loop keeps the last one's port.
                            foreach (System.Management.ManagementObject printer in objCollection)
                            {
                                port = printer["PortName"].ToString();
                            }
                        }
                        catch (System.Management.ManagementException manExp)
                        {
                            _tracer.Debug("[GetDefaultPrinterPort] Exception: " + manExp.Message);
                        }
                    }
                }
            }
            catch (NotImplementedException)
            {
                // A host without WMI (Mono) tells no printer's port.
            }

            return port;
        }

        /// <summary>
        /// Get the current default printer.
        /// See below reference for detail.
        /// Audit user specific installed printers
        /// http://support.microsoft.com/kb/322759
        /// </summary>
        /// <returns></returns>
        private static string GetDefaultPrinterName()
        {
            try
            {
                // The SID comes from the explorer process's owner. The value read under HKEY_USERS
                // is therefore that user's setting rather than the setting of the account this
                // process runs as.
                string sid = ProcessAPI.GetSidFromPid(ProcessAPI.GetExplorerPID());

                if (!string.IsNullOrEmpty(sid))
                {
                    string keyString = sid + @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows";
                    RegistryKey rkProperties = Registry.Users.OpenSubKey(keyString);

                    if (rkProperties != null)
                    {
                        // The Device value holds the printer name followed by comma-separated
                        // fields, so "Desk,winspool,Ne01:" gives "Desk".
                        string deviceName = rkProperties.GetValue("Device", "").ToString();
                        _tracer.Debug("[GetDefaultPrinterName] Device: " + deviceName);
                        if (!string.IsNullOrEmpty(deviceName))
                        {
                            int index = deviceName.IndexOf(",");
                            // Requiring index above 0 means a value starting with a comma is
                            // returned whole.
                            if (index > 0)
                            {
                                return deviceName.Substring(0, index);
                            }

                            return deviceName;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _tracer.Debug("[GetDefaultPrinterName] Exception: " + e.Message);
            }

            // Also returned on any exception, so callers treat an empty string as no default
            // printer.
            return string.Empty;
        }
    }

    /// <summary>
    /// Collects ticket batches from the discovery library until completion, then hands the same
    /// list to DetectSync's callback. lock(this) keeps NodesDiscovered from adding while
    /// DiscoveryComplete runs. Because later batches are dropped after completion, the list handed
    /// over stops changing.
    /// </summary>
    internal class HPSADiscoveryObject : IDiscoveryObject
    {
        #region Private members
       
        private DeviceDetectionClass.DiscoveryCompleteDelegate _discoveryCompleteDelegate;
        private List<PrinterIdentificationTicket> _tickets;
        private bool _completed;

        #endregion

        #region Public methods

        public HPSADiscoveryObject(DeviceDetectionClass.DiscoveryCompleteDelegate discoveryCompleteDelegate)
        {
            _discoveryCompleteDelegate = discoveryCompleteDelegate;
            _tickets = new List<PrinterIdentificationTicket>();
            _completed = false;
        }

        /// <summary>
        /// The callback runs inside the lock and receives the live list object, not a copy.
        /// </summary>
        public void DiscoveryComplete(Guid discoveryId, DiscoveryResult result, int totalCount)
        {
            lock (this)
            {
                _completed = true;
                _discoveryCompleteDelegate(_tickets);
            }
        }

        public void NodesDiscovered(PrinterIdentificationTicketCollection param)
        {
            lock (this)
            {
                if (_completed)
                {
                    return;
                }

                // Batches are appended in arrival order, and duplicates across batches are kept as
                // they come.
                _tickets.AddRange(param);
            }
        }

        #endregion
    }
}
