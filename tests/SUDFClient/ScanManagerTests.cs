/*
 * Tests ScanManager's asynchronous scans against the seeded service. Each scan goes through Scan,
 * which subscribes to RunCompleted, starts the scan and blocks on a ManualResetEvent for up to 120
 * s before returning the completion arguments. Results are checked by update codes or message
 * GUIDs, by the files scans leave under the Devices and Solutions folders, and by the report the
 * client posts, read through Machine.ReceivedSince. Several tests move or delete served or cached
 * files first and restore them in finally blocks, because later tests read the same folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using IXVEVO.SUDFClient;
using IXVEVO.SUDFClient.Model;
using IXVEVO.SUDFClient.ScanParams;
using IXVEVO.SUDFClient.ScanResult;
using Xunit;

namespace Tests.SUDFClient
{
    public class ScanManagerTests
    {
        private const string Applies = "7f1e2d3c-0000-4000-8000-000000000a01";
        /// <summary>
        /// Absolute folders where the client keeps downloaded metadata and unpacked solutions; the
        /// tests inspect and delete files there directly.
        /// </summary>
        private static readonly string Devices = "/usr/share/MellaDor/HP Support Framework/Devices/";
        private static readonly string Solutions = "/MellaDor/HP Support Framework/Solutions/";

        public ScanManagerTests()
        {
            Machine.Setup();
        }

        private static SUDFParams Params(string sysId = "8438", string productLine = "KV")
        {
            // The defaults are what the served data answers for. The tests pass SysId "0000" to
            // get a fault list, and ProductLine "CM" for a line with common files only.
            return new SUDFParams { Client = "RENROTOR", SysId = sysId, ProductLine = productLine, Language = "en-us", Country = "us", Auto = "3", Optin = "true" };
        }

        private static ScanCompletedEventArgs Scan(Action<ScanManager> start, Action<ScanManager, ScanProgressChangedEventArgs> onProgress = null)
        {
            var done = new ManualResetEvent(false);
            ScanCompletedEventArgs result = null;
            var manager = new ScanManager();
            // result is assigned before done.Set, so it is already written when WaitOne returns to
            // the caller.
            manager.RunCompleted += (s, e) => { result = e; done.Set(); };
            if (onProgress != null)
            {
                // The handler receives the manager, so a test can call Cancel from inside the
                // progress callback.
                manager.ScanAllProgressChanged += (s, e) => onProgress(manager, e);
            }
            start(manager);
            // A scan that never completes fails the test here instead of returning a null result.
            Assert.True(done.WaitOne(120000), "the scan did not complete");
            return result;
        }

        private static string[] Codes(IEnumerable<IScanResult> results)
        {
            // OfType drops message results, so a full scan's mixed list can be checked for its
            // updates alone.
            return results.OfType<SUDFUpdateResult>().Select(u => u.Code).ToArray();
        }

        [Fact]
        public void UpdateScanAsksTheServiceAndKeepsTheUpdatesThisPcNeeds()
        {
            int reports = Machine.Received().Count;
            var result = Scan(m => m.ScanSUDFUpdateAsync(Params()));
            Assert.Null(result.Error);
            // the newest BIOS only; the report engine installed older; not the current one, the
            // absent driver or the other OS's
            Assert.Equal(new[] { "sp141100", "sp140512" }, Codes(result.ScanResult));
            Assert.True(File.Exists(Devices + "UpdatesMeta.json"));
            // Single requires exactly one report per update scan, and updcount agrees with the two
            // updates kept above.
            var report = Machine.ReceivedSince(reports).Single()["query"];
            Assert.Equal("8438", report["sysid"]);
            Assert.Equal("W10Pro64_2009", report["os"]);
            Assert.Equal("5", report["updrec"]);
            Assert.Equal("2", report["updcount"]);
        }

        [Fact]
        public void MessageScanDetectsWithTheSignedDetectionsAndUnpacksTheSolutions()
        {
            var result = Scan(m => m.ScanSUDFMessageAsync(Params()));
            Assert.Null(result.Error);
            var message = (SUDFMessageResult)result.ScanResult.Single();
            Assert.Equal(Applies, message.GUID);
            Assert.Equal("A newer support app is available", message.Title);
            Assert.True(File.Exists(Solutions + Applies + ".html"));
            Assert.True(File.Exists(Solutions + "solutions.css"));
            Assert.False(File.Exists(Solutions + "7f1e2d3c-0000-4000-8000-000000000b02.html"));

            // a solution that the server lacks fails the scan
            string cab = Path.Combine(Machine.State, "web/sudf/messages", Applies, "Message.cab");
            // The served Message.cab is moved aside so the next scan cannot fetch it, and
            // DownloadedResource.json is deleted as well. The finally block moves the cab back for
            // later tests.
            File.Move(cab, cab + ".away");
            File.Delete(Devices + "DownloadedResource.json");
            try
            {
                Assert.NotNull(Scan(m => m.ScanSUDFMessageAsync(Params())).Error);
            }
            finally
            {
                File.Move(cab + ".away", cab);
            }

            // a product line with common files only has nothing to detect
            Assert.Empty(Scan(m => m.ScanSUDFMessageAsync(Params(productLine: "CM"))).ScanResult);
        }

        [Fact]
        public void FullScanReportsUpdatesAndMessages()
        {
            var steps = new List<string>();
            var result = Scan(m => { m.ScanProgressChanged += (s, e) => steps.Add(e.ScanEventDetails); m.FullSUDFScanAsync(Params()); });
            Assert.Null(result.Error);
            // A full scan hands its combined list over in UserState, which is cast to
            // List<IScanResult> here.
            var results = (List<IScanResult>)result.UserState;
            Assert.Equal(new[] { "sp141100", "sp140512" }, Codes(results));
            Assert.Equal(new[] { Applies }, results.OfType<SUDFMessageResult>().Select(r => r.GUID));
            // Five progress details are reported, and the last one starts with its step marker
            // [5].
            Assert.Equal(5, steps.Count);
            Assert.StartsWith("[5]", steps.Last());
        }

        [Fact]
        public void CustomScansDetectFromTheLastUpdateList()
        {
            // scan params of another kind start a scan too
            Assert.NotNull(Scan(m => m.ScanSUDFUpdateAsync(new CustomScanParams())));
            // A regular update scan runs first so that the custom scan has a last update list to
            // detect from.
            Scan(m => m.ScanSUDFUpdateAsync(Params()));
            var result = Scan(m => m.ScanSUDFCustomAsync(new CustomScanParams()));
            Assert.Equal(new[] { "sp141100", "sp140512" }, Codes(result.ScanResult));
            // by GUID: case and spaces do not matter, a current update and an unknown GUID are left out
            var byGuid = new ScanManager().ScanSUDFCustom(new CustomScanParams { GUIDList = new List<string> {
                "5D0B9C0E-7A43-4D51-9A1E-0F6F2F7B1A03 ", "5d0b9c0e-7a43-4d51-9a1e-0f6f2f7b1a04", "00000000-0000-0000-0000-000000000000" } });
            // Of the three GUIDs only the first, padded and upper-case, yields an update. The
            // second, a current update, and the all-zero one are left out.
            Assert.Equal(new[] { "sp141100" }, Codes(byGuid));
        }

        [Fact]
        public void CancelStopsAScanBeforeItsSolutionsAreFetched()
        {
            // The solutions folder is removed so that its absence afterwards shows nothing was
            // unpacked.
            Directory.Delete(Solutions, true);
            var result = Scan(m => m.ScanSUDFMessageAsync(Params()), (m, e) =>
            {
                if (e.ScanEventDetails == "Start detect SUDF messages.")
                {
                    // Cancelling as soon as detection starts stops the scan before any solution is
                    // fetched.
                    m.Cancel();
                }
            });
            Assert.True(result.Cancelled);
            // The pause gives work that is still running after the cancel time to write the
            // folder, so its absence means something.
            Thread.Sleep(2000);
            Assert.False(Directory.Exists(Solutions));
        }

        [Fact]
        public void AFaultListInTheAnswerIsReportedAndNoUpdateIsDetected()
        {
            File.Delete(Devices + "UpdatesMeta.json");
            int reports = Machine.Received().Count;
            // SysId 0000 draws an answer carrying a fault list: Error is set and ScanResult comes
            // back empty.
            var result = Scan(m => m.ScanSUDFUpdateAsync(Params("0000")));
            Assert.NotNull(result.Error);
            Assert.Empty(result.ScanResult);
            var report = Machine.ReceivedSince(reports).Single()["query"];
            Assert.Equal("6", report["updres"]);
            Assert.Contains("U_7:1002(SysId)", report["error"]);
        }

        [Fact]
        public void AnUnsignedDetectionsCabIsNotUsed()
        {
            string served = Path.Combine(Machine.State, "web/sudf/messages", Applies, "Detections.cab");
            File.Copy(served, served + ".signed", true);
            // gcab -c writes a new cab at the served path holding an XML file, so it no longer
            // matches the signed copy saved as .signed.
            Assert.Equal(0, Machine.Run("gcab", "-c \"" + served + "\" \"" + Path.Combine(Machine.Root, "stubs/web/data/printers/127.0.0.2/DevMgmt/DiscoveryTree.xml") + "\""));
            File.Delete(Path.Combine(Devices, "DownloadedResource.json"));
            File.Delete("/usr/share/MellaDor/HP Support Framework/Resources/SUDF/CheckAppVersion.exe");
            int reports = Machine.Received().Count;
            try
            {
                var result = Scan(m => m.ScanSUDFMessageAsync(Params()));
                Assert.Empty(result.ScanResult);
                // The rejected signature shows up as M_7 in the error field of the single report.
                Assert.Contains("M_7", Machine.ReceivedSince(reports).Single()["query"]["error"]);

                // a cab the server does not have is a failed download, not a bad signature
                File.Delete(served);
                reports = Machine.Received().Count;
                Assert.Empty(Scan(m => m.ScanSUDFMessageAsync(Params())).ScanResult);
                // With the cab gone the error lacks M_7, which tells a failed download apart from
                // a bad signature.
                Assert.DoesNotContain("M_7", Machine.ReceivedSince(reports).Single()["query"]["error"]);
            }
            finally
            {
                // The signed cab is restored whatever the outcome, because the message tests
                // expect it to be served.
                File.Copy(served + ".signed", served, true);
            }
        }
    }
}
