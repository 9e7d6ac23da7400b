using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// The seeded machine: runs stubs/setup.sh once (registry seed, web stand-in) before the tests.
    /// </summary>
    public static class Machine
    {
        public static readonly string Root = FindRoot();
        public static readonly string State = Environment.GetEnvironmentVariable("IXVEVO_STATE") ?? "/tmp/ixvevo";
        public static readonly string Uid = File.ReadAllLines("/proc/self/status").First(l => l.StartsWith("Uid:")).Split('\t')[1];
        private static bool _ready;

        public static void Setup()
        {
            lock (Root)
            {
                if (_ready)
                {
                    return;
                }
                Assert.Equal(0, Run("bash", "-c \". stubs/setup.sh\""));
                _ready = true;
            }
        }

        public static int Run(string file, string args)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Root };
            psi.EnvironmentVariables["IXVEVO_STATE"] = State;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(psi))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        private static string FindRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "setup.sh")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }
            return dir;
        }
    }
}
