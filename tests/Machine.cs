using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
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
                if (!_ready)
                {
                    Reset();
                }
            }
        }

        /// <summary>
        /// Seeds the machine again, for tests that change the installed product.
        /// </summary>
        public static void Reset()
        {
            lock (Root)
            {
                Assert.Equal(0, Run("bash", "-c \". stubs/setup.sh\""));
                _ready = true;
            }
        }

        public static int Run(string file, string args, params string[] environment)
        {
            using (var p = Start(file, args, environment))
            {
                Assert.True(p.WaitForExit(180000), file + " " + args + " did not end");
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Starts a program with the stand-ins' state folder, MONO_IOMAP and the given NAME=value variables.
        /// </summary>
        public static Process Start(string file, string args, params string[] environment)
        {
            var psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = Root };
            psi.EnvironmentVariables["IXVEVO_STATE"] = State;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (string variable in environment)
            {
                psi.EnvironmentVariables[variable.Substring(0, variable.IndexOf('='))] = variable.Substring(variable.IndexOf('=') + 1);
            }
            return Process.Start(psi);
        }

        public static Process StartProgram(string program, string args)
        {
            return Start("mono", "\"" + Path.Combine(Root, "bin", program) + "\" " + args);
        }

        /// <summary>
        /// Runs a program of the build (bin/&lt;project&gt;/&lt;program&gt;) under Mono.
        /// </summary>
        public static int RunProgram(string program, string args, params string[] environment)
        {
            return Run("mono", "\"" + Path.Combine(Root, "bin", program) + "\" " + args, environment);
        }

        /// <summary>
        /// Imports the registry values of a .reg text into this machine.
        /// </summary>
        public static void Seed(string reg)
        {
            string file = Path.Combine(State, "test.reg");
            File.WriteAllText(file, reg);
            Assert.Equal(0, RunProgram("RegImport/RegImport.exe", file));
        }

        /// <summary>
        /// What the web stand-in's report and result endpoints received, oldest first.
        /// </summary>
        public static List<Dictionary<string, dynamic>> Received()
        {
            string file = Path.Combine(State, "received.jsonl");
            var json = new JavaScriptSerializer();
            return File.Exists(file) ? File.ReadAllLines(file).Select(l => json.Deserialize<Dictionary<string, dynamic>>(l)).ToList() : new List<Dictionary<string, dynamic>>();
        }

        /// <summary>
        /// What arrived after the first <paramref name="count"/> records, waiting up to 10 s for the first.
        /// </summary>
        public static List<Dictionary<string, dynamic>> ReceivedSince(int count)
        {
            for (int i = 0; i < 100 && Received().Count <= count; i++)
            {
                System.Threading.Thread.Sleep(100);
            }
            return Received().Skip(count).ToList();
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
