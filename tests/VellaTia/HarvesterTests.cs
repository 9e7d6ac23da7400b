/*
 * Tests the VellaTia harvesters. Each one turns an instance string and a list of template files
 * into harvested files that carry a name, a relative path and text. The static constructor seeds
 * the machine and fetches one template from the service on port 8080, which all tests share. Files
 * picks template entries by source name, and Match builds a one-entry template by hand. The tests
 * cover printer files over HTTP or through a dispatcher, registry values, a printer's driver, file
 * existence, log files, connection kind and host details.
 */
using System;
using System.IO;
using System.Linq;
using VellaTia.Common;
using VellaTia.Controller;
using VellaTia.Harvesters;
using Xunit;

namespace Tests.VellaTia
{
    public class HarvesterTests
    {
        private static readonly HarvesterTemplate Template;

        /// <summary>
        /// A static constructor runs once before first use, so the template request is made a
        /// single time. If it throws, every test in the class fails.
        /// </summary>
        static HarvesterTests()
        {
            Machine.Setup();
            Template = new HarvesterTemplateService(new Uri("http://127.0.0.1:8080")).GetHarvesterTemplates("product=CZ993A");
        }

        private static TemplateFile[] Files(string source)
        {
            return Template.TemplateFiles.Where(t => t.SourceName == source).ToArray();
        }

        private static TemplateFile Match(string fileName, string name)
        {
            // Builds a template entry holding only a file name and one match name, for paths that
            // the served template does not contain.
            return new TemplateFile { FileName = fileName, Matches = new MatchDataCollection { Matches = new[] { new MatchData { Name = name } }.ToList() } };
        }

        [Fact]
        public void TemplateServiceAnswersThePoductsTemplate()
        {
            Assert.Equal(new[] { "/DevMgmt/ProductConfigDyn.xml", "/DevMgmt/ConsumableConfigDyn.xml" }, Files("ledm").Select(f => f.FileName));
            Assert.Equal("Support app version", Files("registry").Single().Matches.Matches.Single().Name);
            // An unknown product makes the service call throw instead of returning an empty
            // template.
            Assert.ThrowsAny<Exception>(() => new HarvesterTemplateService(new Uri("http://127.0.0.1:8080")).GetHarvesterTemplates("product=NONE"));
        }

        [Fact]
        public void LedmHarvesterReadsThePrinterOverHttpThroughTheLauncher()
        {
            var files = new LedmHarvester().HarvestFiles("http://127.0.0.2", Files("ledm")).ToList();
            Assert.Equal(new[] { "ProductConfigDyn.xml", "ConsumableConfigDyn.xml" }, files.Select(f => f.Filename));
            Assert.Contains("<dd:SerialNumber>CN63K1Q0XY</dd:SerialNumber>", files[0].Text);
            // Over HTTP, RelativePath keeps the template's full path while Filename is its last
            // segment.
            Assert.Equal("/DevMgmt/ProductConfigDyn.xml", files[0].RelativePath);
        }

        [Fact]
        public void LedmHarvesterReadsFilesThroughACallersDispatcher()
        {
            var dispatcher = new ProductInstanceDispatcher<ILedmIo>();
            dispatcher.Register("file", u => new FileLedmIo(u.LocalPath));
            string dir = Path.Combine(Machine.Root, "stubs", "web", "data", "printers", "127.0.0.2");
            // FileLedmIo takes "/dir" relative to the working directory.
            string cwd = Environment.CurrentDirectory;
            // The working directory is switched to the root only around the harvest call, then set
            // back.
            Environment.CurrentDirectory = "/";
            var file = new LedmHarvester(dispatcher).HarvestFiles(new Uri(dir).AbsoluteUri, new[] { new TemplateFile { FileName = "DevMgmt/ConsumableConfigDyn.xml" } }).Single();
            Environment.CurrentDirectory = cwd;
            Assert.Equal("ConsumableConfigDyn.xml", file.Filename);
            // Here RelativePath is the folder part of FileName, unlike the HTTP case above where
            // it was the whole template path.
            Assert.Equal("DevMgmt", file.RelativePath);
            Assert.Contains("<dd:ConsumablePercentageLevelRemaining>62<", file.Text);
        }

        [Fact]
        public void LedmHarvesterYieldsNothingForInstancesItCannotReach()
        {
            var ledm = Files("ledm");
            // Blank and unparseable instances give an empty result rather than an exception, as do
            // instances with an unregistered scheme and an address that does not answer.
            Assert.Empty(new LedmHarvester().HarvestFiles(" ", ledm));
            Assert.Empty(new LedmHarvester().HarvestFiles("not a uri", ledm));
            Assert.Empty(new LedmHarvester().HarvestFiles("ftp://127.0.0.2", ledm));
            Assert.Empty(new LedmHarvester().HarvestFiles("usb://CN63K1Q0XY", ledm));
            Assert.Empty(new LedmHarvester().HarvestFiles("http://127.0.0.9", ledm));
        }

        [Fact]
        public void RegistryHarvesterReportsSeededValuesAndMissingOnes()
        {
            var files = new RegistryHarvester().HarvestFiles("", new[] { Files("registry").Single(), Match(@"MellaDor\HPActiveSupport\Missing", "Gone") }).ToList();
            Assert.Equal("Registry", files[0].Filename);
            // Each match adds one "Name: value\n" line. A value missing under the existing key
            // path gives an empty value after the colon.
            Assert.Equal(new[] { "Support app version: 8.8.34.31\n", "Gone: \n" }, files.Select(f => f.Text));
            // Under a key path that does not exist, the value reads "no" instead of being empty.
            Assert.Equal("Other: no\n", new RegistryHarvester().HarvestFiles("", new[] { Match(@"NoSuchVendor\App\Ver", "Other") }).Single().Text);
            // A path with no backslash produces no file at all.
            Assert.Empty(new RegistryHarvester().HarvestFiles("", new[] { Match("NoBackslash", "X") }));
        }

        [Fact]
        public void DriverHarvesterReportsTheDriverOfThePrinterAtTheHost()
        {
            // The template list is null; the driver is found from the host in the instance string
            // alone.
            var file = new DriverHarvester().HarvestFiles("http://127.0.0.2", null).Single();
            // Lower-casing first makes the check ignore the case of the driver's key path.
            Assert.EndsWith(@"version-3\vendor officeprinter 8720 pcl-3", file.RelativePath.ToLowerInvariant());
            Assert.Contains("DriverVersion: 46.3.2613.18136\n", file.Text);
            Assert.Contains("Dependent Files: vopd8720.ini,vopcm8720.icm\n", file.Text);
            // A host without a matching driver gives an empty result.
            Assert.Empty(new DriverHarvester().HarvestFiles("http://127.0.0.5", null));
        }

        [Fact]
        public void FileExistsHarvesterTellsWhetherTheFileIsUnderProgramFiles()
        {
            // Program Files is "" on this host, so a template name is a path from the root.
            string dir = Path.Combine(Machine.State, "programfiles");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "app.exe"), "");
            // Turns the state folder into a backslash path without its leading slash, the form
            // these template names take.
            string relative = dir.TrimStart('/').Replace('/', '\\');
            var file = new FileExistsHarvester().HarvestFiles("", new[] { Match(relative + @"\app.exe", "App"), Match(relative + @"\none.exe", "None") }).Single();
            // Both matches go into a single file, one yes or no line per match, in template order.
            Assert.Equal("App: yes\nNone: no\n", file.Text);
        }

        [Fact]
        public void CustomHarvesterReturnsTheLogFilesItIsGivenAndTheTemplates()
        {
            string dir = Path.Combine(Machine.State, "log files");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "a.log"), "first");
            File.WriteAllText(Path.Combine(dir, "b.log"), "second");
            var a = new Uri(Path.Combine(dir, "a.log")).AbsoluteUri;
            var b = new Uri(Path.Combine(dir, "b.log")).AbsoluteUri;
            var missing = new Uri(Path.Combine(dir, "missing.log")).AbsoluteUri;
            var files = new CustomHarvester(new[] { a }).HarvestFiles("", new[] { new TemplateFile { FileName = b } }).ToList();
            Assert.Equal(new[] { "a.log:first", "b.log:second" }, files.Select(f => f.Filename + ":" + f.Text));
            // Given a, missing and b with no templates, only a.log comes back; nothing after the
            // missing file is returned in this case.
            Assert.Equal(new[] { "a.log" }, new CustomHarvester(new[] { a, missing, b }).HarvestFiles("", null).Select(f => f.Filename));
        }

        [Fact]
        public void ConnectivityAndNetApiHarvestersDescribeTheConnectionAndTheHost()
        {
            // The text is USB for usb, NW for https and file for file URIs, as the three asserts
            // below show.
            Func<string, string> kind = instance => new ConnectivityHarvester().HarvestFiles(instance, null).Single().Text;
            Assert.Equal("USB", kind("usb://CN63K1Q0XY"));
            Assert.Equal("NW", kind("https://127.0.0.2"));
            Assert.Equal("file", kind("file:///tmp/x"));
            Assert.Empty(new ConnectivityHarvester().HarvestFiles("no uri", null));
            // Both arguments are null. The Environment file includes the host's processor count as
            // a "Processor Count" line.
            var env = new NetApiHarvester().HarvestFiles(null, null).Single();
            Assert.Equal("Environment", env.Filename);
            Assert.Contains("Processor Count: " + Environment.ProcessorCount + "\n", env.Text);
        }
    }
}
