/*
 * Exercises DeviceDetectionClass.DetectSync against the machine that Machine.Setup seeds. The
 * tests check which network addresses come back as devices, the fields read from each, and which
 * device is flagged as the default printer. They also check that the timeout cuts a detection
 * short and that the result survives a DataContractSerializer round trip. DefaultOf swaps the
 * per-user Device registry value, runs a detection and puts the value back in a finally block, so
 * each call leaves the registry as it found it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using DetectionInterop;
using Microsoft.Win32;
using Xunit;

namespace Tests.DetectionInterop
{
    public class DetectSyncTests
    {
        public DetectSyncTests()
        {
            // Machine.Setup seeds only on its first call in the process, so every instance of this
            // class shares one seeded registry and the same answering addresses.
            Machine.Setup();
        }

        /// <summary>
        /// Returns the IpAddress of each device flagged IsDefaultPrinter, joined by commas. When no
        /// device is flagged the result is an empty string, as the "Front Desk Copier" case
        /// expects.
        /// </summary>
        private static string DefaultOf(string defaultPrinter)
        {
            // The key sits under HKEY_USERS for a SID built from the process Uid; CreateSubKey
            // opens the key, or creates it when it is absent.
            using (var key = Registry.Users.CreateSubKey("S-1-22-1-" + Machine.Uid + @"\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Windows"))
            {
                // The current value is kept so that the finally block can restore it even when the
                // detection throws.
                string seeded = (string)key.GetValue("Device");
                key.SetValue("Device", defaultPrinter);
                try
                {
                    var flagged = new DeviceDetectionClass().DetectSync().DeviceList.Where(d => d.IsDefaultPrinter).ToList();
                    return string.Join(",", flagged.Select(d => d.IpAddress));
                }
                finally
                {
                    key.SetValue("Device", seeded);
                }
            }
        }

        [Fact]
        public void DetectSyncFindsTheNetworkPrintersThatAnswerAndFlagsTheDefault()
        {
            DeviceCollectionClass devices = new DeviceDetectionClass().DetectSync();
            Assert.Equal(2, devices.Count);
            DeviceClass first = devices.DeviceList.Single(d => d.IpAddress == "127.0.0.2");
            DeviceClass second = devices.DeviceList.Single(d => d.IpAddress == "127.0.0.3");
            Assert.Equal("Vendor OfficePrinter 8720", first.ModelName);
            Assert.Equal("CZ993A", first.ModelNumber);
            Assert.Equal("CN63K1Q0XY", first.FullSerialNumber);
            Assert.Equal("VOP8720-OFFICE", first.HostName);
            Assert.Equal("Vendor", first.DeviceManufacturer);
            Assert.True(first.IsDefaultPrinter);
            Assert.Equal("PHBLM12345", second.SerialNumber);
            Assert.Equal("PHBLM12345ZZ", second.FullSerialNumber);
            Assert.False(second.IsDefaultPrinter);

            // the list goes through the data contract serializer and back
            var serializer = new DataContractSerializer(typeof(DeviceCollectionClass));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, devices);
            // WriteObject leaves the stream positioned at its end, so it has to be rewound before
            // ReadObject can read it.
            stream.Position = 0;
            // Only the count is compared after reading back, so this checks that the collection
            // round-trips, not each field of it.
            Assert.Equal(2, ((DeviceCollectionClass)serializer.ReadObject(stream)).Count);
        }

        [Fact]
        public void CancelDetectionEndsADetectionUnderWay()
        {
            // 127.0.0.4 answers after 4 s; the timeout cancels the detection after 1 s.
            var detection = new DeviceDetectionClass { WSReceiveTimeout = 10, MaximumTimeOut = 1 };
            var watch = Stopwatch.StartNew();
            DeviceCollectionClass devices = detection.DetectSync();
            // 3.5 s lies between the 1 s MaximumTimeOut and the 4 s answer delay of 127.0.0.4.
            // Passing therefore shows the detection did not wait for that answer.
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(3.5), watch.Elapsed.ToString());
            Assert.DoesNotContain(devices.DeviceList, d => d.IpAddress == "127.0.0.4");
        }

        [Fact]
        public void TheDefaultPrinterIsFoundByHostNameAddressModelOrNumber()
        {
            Assert.Equal("127.0.0.2", DefaultOf("Vendor OfficePrinter 8720,winspool,Ne01:"));
            Assert.Equal("127.0.0.3", DefaultOf("VLP404-LAB Printer,winspool,Ne02:"));
            Assert.Equal("127.0.0.3", DefaultOf("Vendor LaserPrinter M404-M405"));
            Assert.Equal("127.0.0.3", DefaultOf("Queue 400-410"));
            Assert.Equal("", DefaultOf("Front Desk Copier"));
            Assert.Equal("", DefaultOf(""));
        }
    }
}
