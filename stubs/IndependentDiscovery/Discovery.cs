// Stand-in for the network printer discovery SDK (not part of the product). Instead of
// broadcasting, a discovery asks each address listed in DiscoveryAddresses.txt (beside this
// assembly) for the printer's identity, its LEDM pages /DevMgmt/ProductConfigDyn.xml and
// /IoMgmt/IoConfig.xml, waiting WSReceiveTimeout ms for each. Every printer that answers is
// reported through NodesDiscovered; DiscoveryComplete always ends a discovery, also when
// CancelAllDiscovery stops it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Xml.Linq;

namespace HP.IndependentDiscovery
{
    public class ConfigurationHelper
    {
        public static readonly ConfigurationHelper Instance = new ConfigurationHelper();

        public int WSReceiveTimeout { get; set; }
        public int SLPMulticastTimeout { get; set; }
        public int IPBroadcastRetries { get; set; }
        public int IPBroadcastTimeout { get; set; }

        public IEnumerable<string> Addresses
        {
            get
            {
                string file = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ConfigurationHelper).Assembly.CodeBase).LocalPath), "DiscoveryAddresses.txt");
                return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0);
            }
        }
    }

    public class SnmpV3Credential
    {
    }

    public class DiscoveryCredentials
    {
        public string[] snmpV1credentials;
        public SnmpV3Credential[] snmpV3credentials;
    }

    public enum DiscoveryResult
    {
        Completed,
        Cancelled
    }

    public class PrinterIdentificationTicket
    {
        public string LastDetectMethod { get; set; }
        public string DeviceType { get; set; }
        public string SerialNumber { get; set; }
        public string IPv4Address { get; set; }
        public string HostName { get; set; }
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string DeviceManufacturer { get; set; }
    }

    public class PrinterIdentificationTicketCollection : List<PrinterIdentificationTicket>
    {
    }

    public interface IDiscoveryObject
    {
        void DiscoveryComplete(Guid discoveryId, DiscoveryResult result, int totalCount);
        void NodesDiscovered(PrinterIdentificationTicketCollection tickets);
    }

    public class EAPDiscoveryException : Exception
    {
        public EAPDiscoveryException(string message) : base(message)
        {
        }
    }

    public class DiscoveryFacade
    {
        private static readonly List<ManualResetEvent> Running = new List<ManualResetEvent>();

        public int NotificationSlice { get; set; }
        public int ThreadPoolSize { get; set; }
        public bool OneWattCheckNeeded { get; set; }
        public bool RefreshConfigurationItems { get; set; }
        public bool EnablePCConnectDiscovery { get; set; }

        public void StartDiscovery(Guid discoveryId, string addressRange, bool localSubnet, int passes,
            DiscoveryCredentials credentials, IDiscoveryObject listener)
        {
            var cancel = new ManualResetEvent(false);
            lock (Running)
            {
                Running.Add(cancel);
            }
            int timeout = ConfigurationHelper.Instance.WSReceiveTimeout;
            string[] addresses = ConfigurationHelper.Instance.Addresses.ToArray();
            new Thread(() =>
            {
                int found = 0;
                var done = new CountdownEvent(addresses.Length);
                foreach (string address in addresses)
                {
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        PrinterIdentificationTicket ticket = Identify(address, timeout);
                        lock (listener)
                        {
                            if (ticket != null && !cancel.WaitOne(0))
                            {
                                found++;
                                listener.NodesDiscovered(new PrinterIdentificationTicketCollection { ticket });
                            }
                        }
                        done.Signal();
                    });
                }
                bool cancelled = WaitHandle.WaitAny(new[] { done.WaitHandle, cancel }) == 1;
                lock (Running)
                {
                    Running.Remove(cancel);
                }
                lock (listener)
                {
                    cancel.Set();
                    listener.DiscoveryComplete(discoveryId, cancelled ? DiscoveryResult.Cancelled : DiscoveryResult.Completed, found);
                }
            }) { IsBackground = true }.Start();
        }

        public void CancelAllDiscovery()
        {
            lock (Running)
            {
                Running.ForEach(e => e.Set());
            }
        }

        private static PrinterIdentificationTicket Identify(string address, int timeout)
        {
            XDocument product = Get(address, "/DevMgmt/ProductConfigDyn.xml", timeout);
            if (product == null)
            {
                return null;
            }
            XDocument io = Get(address, "/IoMgmt/IoConfig.xml", timeout);
            Func<XDocument, string, string> value = (doc, name) =>
                doc == null ? null : doc.Descendants().Where(e => e.Name.LocalName == name).Select(e => e.Value).FirstOrDefault();
            return new PrinterIdentificationTicket
            {
                LastDetectMethod = "IPBroadcast",
                DeviceType = "Printer",
                IPv4Address = address,
                SerialNumber = value(product, "SerialNumber"),
                ModelName = value(product, "MakeAndModel"),
                ModelNumber = value(product, "ProductNumber"),
                DeviceManufacturer = value(product, "Manufacturer"),
                HostName = value(io, "Hostname")
            };
        }

        private static XDocument Get(string address, string path, int timeout)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create("http://" + address + path);
                request.Timeout = timeout > 0 ? timeout : 1000;
                using (var response = request.GetResponse())
                {
                    return XDocument.Load(response.GetResponseStream());
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
