/*
 * Runs the installed VelriFen.exe under mono with various switches and checks its exit codes, the
 * registry values it writes, the JSON files under Machine.State and the requests that
 * Machine.Received reports. The constructor and Dispose both call Machine.Reset, and a test may
 * seed registry text with Machine.Seed before driving one or more runs in order, each run building
 * on what the earlier ones left. Registry values are read through a short-lived AppDomain.
 * Updaters that keep working after a call returns are followed by polling with WaitFor.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace Tests.VelriFen
{
    /// <summary>
    /// The updater as the scheduler and the user start it: the installed VelriFen.exe against the
    /// stand-in server, on a freshly seeded machine each time. The windows need the display that
    /// the test command's xvfb-run gives.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private const string Ring = "[HKEY_LOCAL_MACHINE\\SOFTWARE\\MellaDor\\HPSATest]\n\"UpgradeRing\"=\"pilot\"\n";
        private const string AutoInstall = "[HKEY_LOCAL_MACHINE\\SOFTWARE\\MellaDor\\HPActiveSupport\\HPHC]\n\"Install\"=\"2\"\n";
        private const string Updater = "/MellaDor/HP Support Solutions/Modules/VelriFen.exe";
        /// <summary>
        /// The two tool directories under Machine.Root come before the inherited PATH, so commands
        /// found there win over same-named ones further along the PATH.
        /// </summary>
        private static readonly string Path = "PATH=" + Machine.Root + "/bin/WindowsTools:" + Machine.Root + "/stubs/WindowsTools:" + Environment.GetEnvironmentVariable("PATH");

        public UpdaterTests()
        {
            Machine.Reset();
        }

        public void Dispose()
        {
            // the updaters that a run started and did not wait for
            Machine.Run("pkill", "-f VelriFen.exe");
            // Killing comes first so that no updater still running can write into the state after
            // it has been reset.
            Machine.Reset();
        }

        private static int Run(string args, string wrapper = "")
        {
            // The wrapper goes in front of mono, so "unshare -n" runs the updater in a new network
            // namespace. The whole command sits inside single quotes for sh -c.
            return Machine.Run("sh", "-c '" + wrapper + " mono \"" + Updater + "\" " + args + "'", Path);
        }

        private static Process Start(string args)
        {
            // Unlike Run, this returns at once with the live process. Callers kill it themselves,
            // and Dispose catches any that remain.
            return Machine.Start("mono", "\"" + Updater + "\" " + args, Path);
        }

        /// <summary>
        /// Read in a domain of its own: Mono keeps a key's values while any code of this process
        /// holds it open, and code that other tests ran here may not have closed its keys.
        /// </summary>
        private static string Value(string key, string name)
        {
            // ApplicationBase is the test assembly's directory so that the new domain can load
            // ValueReader from it.
            AppDomain domain = AppDomain.CreateDomain("registry", null,
                new AppDomainSetup { ApplicationBase = System.IO.Path.GetDirectoryName(typeof(UpdaterTests).Assembly.Location) });
            try
            {
                var reader = (ValueReader)domain.CreateInstanceAndUnwrap(typeof(ValueReader).Assembly.FullName, typeof(ValueReader).FullName);
                return reader.Read(@"SOFTWARE\MellaDor\" + key, name);
            }
            finally
            {
                // Unloading in finally drops the domain, and every key it opened, even when the
                // read throws.
                AppDomain.Unload(domain);
            }
        }

        /// <summary>
        /// Deriving from MarshalByRefObject makes Read run inside the other domain, so only the
        /// returned string crosses back.
        /// </summary>
        public class ValueReader : MarshalByRefObject
        {
            public string Read(string key, string name)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                {
                    // A missing key gives null, as does a value that is missing or not a string.
                    // Tests such as the light install rely on that null.
                    return k == null ? null : k.GetValue(name) as string;
                }
            }
        }

        private static string Services()
        {
            string file = System.IO.Path.Combine(Machine.State, "services.json");
            // A missing file counts as the empty string, so the tests can assert that no service
            // changed with Equal("").
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        private static Version UpdaterVersion()
        {
            return new Version(FileVersionInfo.GetVersionInfo(Updater).FileVersion);
        }

        private static void WaitFor(Func<bool> condition, int seconds)
        {
            // Polls every 100 ms, up to seconds*10 tries. For 60 that is 600 tries, about a minute
            // plus the time spent evaluating the condition.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            // The condition is evaluated once more here, so it passes if it became true after the
            // last sleep.
            Assert.True(condition());
        }

        [Fact]
        public void FrameworkUpdateChecksThenInstallsTheComponent()
        {
            Assert.Equal(6, Run("/f /c /n"));     // UpdateAvailable
            Assert.Equal("12.10.40.7", Value("SELRERIX", "Version"));
            Assert.Equal("", Services());

            // The count is taken before the installing run, so ReceivedSince covers only that
            // run's requests, and Single demands exactly one report among them.
            int count = Machine.Received().Count;
            Assert.Equal(0, Run("/f /n"));
            Assert.Equal("12.10.50.0", Value("SELRERIX", "Version"));
            // The service is recorded as running, then stopped, then running again, which shows it
            // was restarted around the install.
            Assert.Matches("\"IXVEVOSupportSolutionsFrameworkService\":\\[\"running\",\"stopped [^\"]+\",\"running [^\"]+\"\\]", Services());
            var report = Machine.ReceivedSince(count).Single(r => r["path"].StartsWith("/SSF/report.html"));
            Assert.Equal("/f", report["query"]["mode"]);
            Assert.Equal("0", report["query"]["status"]);
            Assert.Equal("12.10.50.0", report["query"]["ssf"]);
        }

        [Fact]
        public void ResourceUpdateInstallsResourcesAndSolutions()
        {
            Assert.Equal(0, Run("/r /n"));
            Assert.Equal("2.0.0.0", Value(@"HPActiveSupport\HPSF", "ResourceVersion"));
            Assert.Equal("1.5.0.0", Value(@"HPActiveSupport\Resources\PrintDiag", "Version"));
            Assert.True(File.Exists("/MellaDor/HP Support Framework/Resources/PrintDiag/PrintDiag.xml"));
            Assert.Equal("3.0.0.0", Value(@"HPActiveSupport\Solutions", "Printers"));
        }

        [Fact]
        public void TaskModeSchedulesTheUpdater()
        {
            Assert.Equal(0, Run("/t"));
            string tasks = File.ReadAllText(System.IO.Path.Combine(Machine.State, "tasks.json"));
            Assert.Contains("\"IXVEVO Support Solutions Framework Updater\":{\"TR\":\"\\\"\\\\MellaDor\\\\HP Support Solutions\\\\Modules\\\\VelriFen.exe\\\" /f\",\"SC\":\"DAILY\"", tasks);
            // Exit codes come back as a byte. Casting to sbyte turns 255 into -1 and 254 into -2.
            Assert.Equal(-1, (sbyte)Run("/t /c"));
        }

        [Fact]
        public void SilentUpdateInstallsWhatAutoInstallAllows()
        {
            // Install 1: the updates go in
            Assert.Equal(0, Run("/u /n"));
            Assert.Equal("12.10.50.0", Value("SELRERIX", "Version"));
            Assert.Equal("8.8.34.40", Value("HPActiveSupport", "PatchVersion"));

            // an upgrade comes first, and waits on the taskbar below Install 2
            Machine.Reset();
            // The pilot ring alone defers the install and leaves the version values at their
            // seeded numbers.
            Machine.Seed(Ring);
            Assert.Equal(15, Run("/u /n"));       // UpdateCheckInProgress: closed with no report
            Assert.Equal("1", Value(@"SELRERIX\Taskbar", "NewHPSAPending"));
            Assert.Equal("12.10.40.7", Value("SELRERIX", "Version"));
            Assert.Equal("8.8.34.31", Value("HPActiveSupport", "Version"));

            Machine.Reset();
            Machine.Seed(Ring + AutoInstall);
            // The exit code is not checked; the new version turns up later, so it is polled for up
            // to 60 seconds.
            Run("/u /n");
            WaitFor(() => Value("HPActiveSupport", "Version") == "9.0.0.0", 60);
        }

        [Fact]
        public void FailedUpgradesAreCountedFromRunToRun()
        {
            string upgrade = "/usr/share/MellaDor/HP Support Framework/Resources/Updater8/DORDALIO_Upgrade.xml";
            Machine.Seed(Ring + AutoInstall);
            Directory.CreateDirectory("/SWSETUP/sp150000");
            // With the setup's exit code file holding 1, each upgrade attempt fails.
            File.WriteAllText("/SWSETUP/sp150000/exitcode.txt", "1");
            try
            {
                // Two passes: after each one the upgrade XML should carry a FailCount equal to the
                // pass number, 1 then 2.
                for (int failed = 1; failed <= 2; failed++)
                {
                    // the failed setup registered its version all the same
                    Machine.Seed("[HKEY_LOCAL_MACHINE\\SOFTWARE\\MellaDor\\HPActiveSupport]\n\"Version\"=\"8.8.34.31\"\n");
                    Run("/u /n");
                    // pgrep exits with 1 when no process matches, so this waits until no updater
                    // is left running.
                    WaitFor(() => Machine.Run("pgrep", "-f VelriFen.exe") == 1 && File.Exists(upgrade)
                        && File.ReadAllText(upgrade).Contains("<FailCount>" + failed + "</FailCount>"), 60);
                }
            }
            finally
            {
                // Deleted in finally because the file lives outside the state that Machine.Reset
                // handles in this class.
                File.Delete("/SWSETUP/sp150000/exitcode.txt");
            }
        }

        [Fact]
        public void LightInstallInstallsTheAppOnceDotNetIsThere()
        {
            // The /net45 run alone leaves Installed unset, which Value reports as null.
            Assert.Equal(0, Run("/net45 /n"));
            Assert.Null(Value(@"HPActiveSupport\HPSF", "Installed"));
            Assert.Equal(0, Run("/l /n"));
            Assert.Equal("light", Value(@"HPActiveSupport\HPSF", "Installed"));
            Assert.Equal("12.10.50.0", Value("SELRERIX", "Version"));
        }

        [Fact]
        public void ANewerUpdaterOnTheServerTakesThePlaceOfThisOne()
        {
            int count = Machine.Received().Count;
            Assert.Equal(0, Run("/f"));
            // The replacement happens after the run exits, so both the new file version and the
            // removal of the Modules/VelriFen directory are polled for.
            WaitFor(() => UpdaterVersion() == new Version(12, 11, 0, 0), 10);
            WaitFor(() => !Directory.Exists("/MellaDor/HP Support Solutions/Modules/VelriFen"), 10);
            var reports = Machine.ReceivedSince(count).Where(r => r["path"].StartsWith("/SSF/report.html")).ToList();
            Assert.Contains(reports, r => r["query"]["updater"].StartsWith("12.11.0.0") && r["query"]["ssf"] == "12.10.50.0");
        }

        [Fact]
        public void RunsThatCannotGoOnExitWithTheirCode()
        {
            Assert.Equal(-1, (sbyte)Run(""));
            Assert.Equal(-1, (sbyte)Run("/f /m /c"));
            Assert.Equal(-2, (sbyte)Run("/f /n", "unshare -n"));

            // This snapshot of tasks.json is compared after the window is killed, to show that
            // later runs changed it.
            Assert.Equal(0, Run("/t"));
            string tasks = File.ReadAllText(System.IO.Path.Combine(Machine.State, "tasks.json"));
            using (Process window = Start("/u /m /n"))
            {
                try
                {
                    // While the window started with /u /m /n is alive, both a scheduled /f run and
                    // a manual /m run return 100.
                    Assert.Equal(100, Run("/f"));
                    Assert.Equal(100, Run("/m"));
                }
                finally
                {
                    window.Kill();
                }
            }
            Assert.NotEqual(tasks, File.ReadAllText(System.IO.Path.Combine(Machine.State, "tasks.json")));
            // None of the runs in this test installed the framework.
            Assert.Equal("12.10.40.7", Value("SELRERIX", "Version"));
        }

        [Fact]
        public void SilentRunsNeedTheOptIn()
        {
            // Both the opt-in value and the Install value are 0, so silent runs of either mode are
            // refused.
            Machine.Seed("[HKEY_LOCAL_MACHINE\\SOFTWARE\\MellaDor\\SELRERIX]\n\"UpdatesOptin\"=\"0\"\n"
                + "[HKEY_LOCAL_MACHINE\\SOFTWARE\\MellaDor\\HPActiveSupport\\HPHC]\n\"Install\"=\"0\"\n");
            Assert.Equal(18, Run("/f /n"));       // F_NotOptedIn
            Assert.Equal(18, Run("/u /n"));
            Assert.Equal("12.10.40.7", Value("SELRERIX", "Version"));
            Assert.Equal("", Services());
            Assert.Equal(0, Run("/f /m /n"));     // a manual run needs neither
            Assert.Equal("12.10.50.0", Value("SELRERIX", "Version"));
        }

        [Fact]
        public void AnUnsignedOrMissingPackageIsNotInstalled()
        {
            string cab = System.IO.Path.Combine(Machine.State, "web", "SSF", "FrameworkService.cab");
            // The unsigned copy is written to a .u file and then moved over the original, because
            // the same path cannot be used for both input and output.
            Assert.Equal(0, Machine.Run("sh", "-c 'osslsigncode remove-signature -in \"" + cab + "\" -out \"" + cab + ".u\" && mv \"" + cab + ".u\" \"" + cab + "\"'"));
            Assert.Equal(42, Run("/f /n"));       // FileNotSigned
            Assert.Equal("12.10.40.7", Value("SELRERIX", "Version"));

            // Without the package at all, the download fails instead of the signature check.
            File.Delete(cab);
            Assert.Equal(25, Run("/f /n"));       // DownloadFailure
            Assert.Equal("12.10.40.7", Value("SELRERIX", "Version"));
            Assert.Equal("", Services());
        }

        [Fact]
        public void UpdateWindowInstallsThePendingUpgrade()
        {
            Machine.Seed(Ring);
            // This run leaves NewHPSAPending set, which the next run with /u /m /i acts on.
            Assert.Equal(15, Run("/u /n"));       // the check that leaves the upgrade pending
            Assert.Equal(0, Run("/u /m /i"));
            Assert.Equal("9.0.0.0", Value("HPActiveSupport", "Version"));
            Assert.True(File.Exists("/SWSETUP/sp150000/Setup.exe"));
        }

        [Fact]
        public void SetupWindowInstallsTheLightApp()
        {
            using (Process window = Start("/l /m /n"))
            {
                try
                {
                    // The window keeps running after the install, so the test polls for the value
                    // and then kills the process.
                    WaitFor(() => Value(@"HPActiveSupport\HPSF", "Installed") == "light", 60);
                }
                finally
                {
                    window.Kill();
                }
            }
        }
    }
}
