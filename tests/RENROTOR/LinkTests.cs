/*
 * Drives RENROTOR.exe end to end. Most tests launch it with a link, then read from
 * Machine.Received the records posted to paths starting with /renrotor/ and check the session,
 * progress and body they carry. Others check that /Register and /Unregister add and remove the
 * link schemes in the registry and in a browser profile's handlers.json. The rest cover updates
 * scans, refresh, health scan sign-in results, rejected links, a second process for the same
 * session, and CommandLineParser's field parsing. Open counts the records before each run and
 * skips that many afterwards; this isolates a test only because Machine disables test
 * parallelization.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using RENROTOR;
using Xunit;

namespace Tests.RENROTOR
{
    public class LinkTests
    {
        /// <summary>
        /// {0} takes the session id. Open swaps the scheme name by plain string replacement when a
        /// test needs the older scheme.
        /// </summary>
        private const string Link = "hpwebproductsdetection3://sessionid={0}&lc=en&cc=us&source=web&context=support";
        /// <summary>
        /// Appended after Link. The token value is left empty so that each test can add its own,
        /// such as HealthScan + "T0K3N".
        /// </summary>
        private const string HealthScan = "&timeout=30&updatesscan=3&pn=2Z1A7EA#ABU&sn=5CG1234XYZ&custid=C1001&token=";

        public LinkTests()
        {
            Machine.Setup();
        }

        /// <summary>
        /// Starts RENROTOR.exe with the link and returns what its receiving end got.
        /// </summary>
        private static List<Dictionary<string, dynamic>> Open(string session, string rest, string scheme = "hpwebproductsdetection3")
        {
            // Counting before the run lets the Skip below return only the records this run posted.
            int count = Machine.Received().Count;
            // The whole link is passed as one quoted argument, and a nonzero exit fails the test
            // before anything is read.
            Assert.Equal(0, Machine.RunProgram("RENROTOR/RENROTOR.exe", "\"" + string.Format(Link, session).Replace("hpwebproductsdetection3", scheme) + rest + "\""));
            // Records on any other path are dropped, so only RENROTOR's posts are returned.
            return Machine.Received().Skip(count).Where(r => r["path"].StartsWith("/renrotor/")).ToList();
        }

        private static Dictionary<string, dynamic> Device(Dictionary<string, dynamic> result, string serial)
        {
            // Devices arrives as a deserialized JSON array, which Items turns into dictionaries.
            // SingleOrDefault gives null when no device has the serial, and the removed-printer
            // check relies on that.
            List<Dictionary<string, dynamic>> devices = Items(result["body"]["Devices"]);
            return devices.SingleOrDefault(d => d["Sn"] == serial);
        }

        private static List<Dictionary<string, dynamic>> Items(object list)
        {
            // Cast rather than OfType, so an element that is not a JSON object throws instead of
            // being skipped silently.
            return ((System.Collections.IEnumerable)list).Cast<Dictionary<string, dynamic>>().ToList();
        }

        private static bool Registered(string scheme)
        {
            using (var key = Registry.ClassesRoot.OpenSubKey(scheme))
            {
                return key != null;
            }
        }

        [Fact]
        public void RegisterAndUnregisterTheLinkSchemes()
        {
            string command = @"HPWebProductsDetection3\shell\open\command";
            Assert.Equal(0, Machine.RunProgram("RENROTOR/RENROTOR.exe", "/Register"));
            using (var key = Registry.ClassesRoot.OpenSubKey(command))
            {
                // The command quotes the executable path and passes the link as "%1", so the whole
                // link arrives as a single argument.
                Assert.Contains("RENROTOR.exe\" \"%1\"", (string)key.GetValue(""));
            }
            Assert.True(Registered("HPWebProductsDetection2"));

            string home = Path.Combine(Machine.State, "home");
            string profile = Path.Combine(home, ".config/Mozilla/firefox/p1.default");
            Directory.CreateDirectory(profile);
            File.WriteAllText(Path.Combine(home, ".config/Mozilla/firefox/profiles.ini"), "[Profile0]\nPath=p1.default\n");
            // The profile holds one unrelated scheme and the link scheme, so the test can check
            // that unregistering removes only the latter.
            File.WriteAllText(Path.Combine(profile, "handlers.json"), "{\"schemes\":{\"mailto\":{\"action\":4},\"hpwebproductsdetection3\":{\"action\":2}}}");
            // HOME points the program at the profile folder created above.
            Assert.Equal(0, Machine.RunProgram("RENROTOR/RENROTOR.exe", "/Unregister", "HOME=" + home));
            Assert.False(Registered("HPWebProductsDetection3"));
            Assert.False(Registered("HPWebProductsDetection2"));
            // The entry is removed together with the comma before it, and the file stays valid
            // JSON with mailto untouched.
            Assert.Equal("{\"schemes\":{\"mailto\":{\"action\":4}}}", File.ReadAllText(Path.Combine(profile, "handlers.json")));
            // the scheme as the first entry takes the comma after it along
            File.WriteAllText(Path.Combine(profile, "handlers.json"), "{\"schemes\":{\"hpwebproductsdetection3\":{\"action\":2},\"mailto\":{\"action\":4}}}");
            Assert.Equal(0, Machine.RunProgram("RENROTOR/RENROTOR.exe", "/Unregister", "HOME=" + home));
            Assert.Equal("{\"schemes\":{\"mailto\":{\"action\":4}}}", File.ReadAllText(Path.Combine(profile, "handlers.json")));
        }

        [Fact]
        public void ALinkPostsThisPcsDevices()
        {
            var result = Open("devices", "/").Single();
            Assert.Equal("devices", result["query"]["sessionid"]);
            Assert.Equal("100", result["query"]["progress"]);
            var printer = Device(result, "CN63K1Q0XY");
            Assert.Equal("CZ993A", printer["Pn"]);
            Assert.Equal("Vendor+OfficePrinter+8720", printer["PName"]);
            Assert.Equal("LAN", printer["DetectMethod"]);
            // Values are compared as posted: PName keeps + in place of spaces and AvailableDiags
            // keeps its escaped form.
            Assert.Equal("2022-02-28", printer["WED"]);
            Assert.Equal("CMY=35,K=62", printer["Inklevels"]);
            Assert.Equal("1520", printer["UsedPaperCount"]);
            Assert.Equal("PrintDiag_SD2026-11-30+10%3a151", printer["AvailableDiags"]);
            Assert.True(printer["Active"]);
            // the printer the user removed is left out
            Assert.Null(Device(result, "TH0AB1CD2E"));
            // A link without updatesscan posts no Updates member at all.
            Assert.False(result["body"].ContainsKey("Updates"));

            // a product type that is not a number does not stop the list
            string devices = "[HKEY_LOCAL_MACHINE\\SOFTWARE\\MellaDor\\HPActiveSupport\\Devices]\n\"ProductType\"=";
            // Seed imports a .reg snippet; the finally block restores "5", the value the other
            // tests run against.
            Machine.Seed(devices + "\"PC\"\n");
            try
            {
                Assert.NotNull(Device(Open("devices", "/").Single(), "CN63K1Q0XY"));
            }
            finally
            {
                Machine.Seed(devices + "\"5\"\n");
            }
        }

        [Fact]
        public void ALinkWithUpdatesScansPostsTheUpdatesOfTheSudfClient()
        {
            // updatesscan=1 with a 60 s timeout posts devices and updates in one body. The second
            // link has no timeout and is checked only for its devices.
            var both = Open("updates1", "&timeout=60&updatesscan=1").Single()["body"];
            Assert.NotNull(Device(Open("devices1", "&updatesscan=1").Single(), "CN63K1Q0XY"));
            Assert.Equal("OK", both["Status"]["Updates"]);
            List<Dictionary<string, dynamic>> updates = Items(both["Updates"]);
            // The expected pairs follow the order in which the updates are posted.
            Assert.Equal(new[] { "sp141100:Warning", "sp140512:Alert" }, updates.Select(u => u["SpName"] + ":" + u["Severity"]));
            Assert.Equal("System BIOS Update for \"EliteBook 840 G8\"", updates[1]["Title"]);
            var only = Open("updates2", "&timeout=60&updatesscan=2").Single()["body"];
            Assert.False(only.ContainsKey("Devices"));
            Assert.Equal(2, Items(only["Updates"]).Count);
        }

        [Fact]
        public void AnUpdatesScanWithoutTimeToRunTimesOut()
        {
            // Without a timeout parameter the updates scan reports Timeout, yet the Updates member
            // is still present, as an empty list.
            var body = Open("updates0", "&updatesscan=2").Single()["body"];
            Assert.Equal("Timeout", body["Status"]["Updates"]);
            Assert.Empty(Items(body["Updates"]));
        }

        [Fact]
        public void RefreshDetectsThePrintersAgainFirst()
        {
            var result = Open("refresh", "&timeout=30&refresh=true").Single();
            var found = Device(result, "PHBLM12345ZZ");
            Assert.Equal("127.0.0.3", found["Location"]);
            Assert.Equal("W1A52A", found["Pn"]);
        }

        [Fact]
        public void TheFullHealthScanSignsInRunsTheAnalysisAndSignsOut()
        {
            string profile = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MellaDor/HP Support Framework/Profile/Profile.json");
            // KeepSignedIn asked for, after other cached data: the profile stays
            Assert.Equal("OK", Open("keep", HealthScan + "KEEP").Last()["body"]["Status"]["HealthScan"]);
            Assert.True(File.Exists(profile));

            // Each record is reduced to status@progress, so that the first record (InProgress@0)
            // and the last (OK@100) can be checked.
            var statuses = Open("health", HealthScan + "T0K3N").Select(r => r["body"]["Status"]["HealthScan"] + "@" + r["query"]["progress"]).ToList();
            Assert.Equal("InProgress@0", statuses.First());
            Assert.Equal("OK@100", statuses.Last());
            using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Hewlett-Packard\HPActiveSupport\HPHC"))
            {
                // The Install value is read back as the string "2", not as a number.
                Assert.Equal("2", key.GetValue("Install"));
            }
            // KeepSignedIn was not asked for: the profile is gone again
            Assert.False(File.Exists(profile));
        }

        [Fact]
        public void TheHealthScanStopsAtASignInFault()
        {
            // Each sign-in fault posts exactly one record, so Single fails if the scan carried on.
            // A serial other than the seeded one gives ProductMismatch.
            Assert.Equal("InvalidToken", Open("expired", HealthScan + "NOSUCHTOKEN").Single()["body"]["Status"]["HealthScan"]);
            Assert.Equal("LoginError", Open("stranger", HealthScan + "STRANGER").Single()["body"]["Status"]["HealthScan"]);
            Assert.Equal("ProductMismatch", Open("other", HealthScan.Replace("5CG1234XYZ", "OTHERPC") + "T0K3N").Single()["body"]["Status"]["HealthScan"]);
        }

        [Fact]
        public void BadLinksPostNothingAndTheOlderSchemeWorks()
        {
            int count = Machine.Received().Count;
            // The first link lacks the context field and the second uses an unknown scheme. Both
            // exit with 0 yet post nothing.
            Assert.Equal(0, Machine.RunProgram("RENROTOR/RENROTOR.exe", "\"hpwebproductsdetection3://sessionid=x&lc=en&cc=us&source=web\""));
            Assert.Equal(0, Machine.RunProgram("RENROTOR/RENROTOR.exe", "\"otherscheme://sessionid=x&lc=en&cc=us&source=web&context=c\""));
            Assert.Equal(count, Machine.Received().Count);
            // With no extra parameters and the hpwebproductsdetection2 scheme, the link still
            // yields the seeded printer.
            Assert.NotNull(Device(Open("old", "", "hpwebproductsdetection2").Single(), "CN63K1Q0XY"));
        }

        [Fact]
        public void ASecondCopyForTheSameSessionExits()
        {
            int count = Machine.Received().Count;
            string link = "\"" + string.Format(Link, "twice") + HealthScan + "T0K3N\"";
            using (var first = Machine.StartProgram("RENROTOR/RENROTOR.exe", link))
            {
                // The wait gives the first process time to take the session before the second copy
                // starts.
                System.Threading.Thread.Sleep(1500);
                var watch = System.Diagnostics.Stopwatch.StartNew();
                Assert.Equal(0, Machine.RunProgram("RENROTOR/RENROTOR.exe", link));
                // Finishing in under 2 s shows the second copy exits at once instead of running
                // its own scan.
                Assert.True(watch.Elapsed.TotalSeconds < 2, watch.Elapsed.ToString());
                first.WaitForExit();
            }
            // Only one OK health scan record for both runs shows that the second copy posted
            // nothing.
            Assert.Single(Machine.Received().Skip(count), r => r["path"].StartsWith("/renrotor/") && r["body"]["Status"]["HealthScan"] == "OK");
        }

        [Fact]
        public void TheLinkIsParsedIntoItsFields()
        {
            // Scheme and key names match regardless of case, and the surrounding spaces and
            // trailing slash are accepted. pn keeps everything after its first =, the unknown key
            // is ignored, and timeout=x does not make the parse fail.
            Assert.True(CommandLineParser.ParseCommandLine(new[] { "RENROTOR.exe", " HPWebProductsDetection2://SessionId=Ab&LC=de&cc=at&source=s&context=c&timeout=x&refresh=yes&updatesscan=2&pn=PN=1&unknown=1/ " }));
            Assert.Equal("Ab", CommandLineParser.SessionId);
            Assert.True(CommandLineParser.ProtocolIsOld);
            Assert.Equal(CommandLineParser.UpdatesScanOptions.UpdatesOnly, CommandLineParser.UpdatesScan);
            Assert.Equal("PN=1", CommandLineParser.Pn);
            Assert.Equal("de", CommandLineParser.LC);
            // An empty session id makes the link invalid.
            Assert.False(CommandLineParser.ParseCommandLine(new[] { "RENROTOR.exe", "hpwebproductsdetection3://sessionid=&lc=de&cc=at&source=s&context=c" }));
            // Switch matching is case-sensitive here: /register is rejected while /Unregister is
            // accepted.
            Assert.False(CommandLineParser.ParseCommandLine(new[] { "RENROTOR.exe", "/register" }));
            Assert.True(CommandLineParser.ParseCommandLine(new[] { "RENROTOR.exe", "/Unregister" }));
        }
    }
}
