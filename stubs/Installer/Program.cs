// Stand-in for an install program the updater runs (not part of the product). It does what its
// package's data says, from the files beside it: install.reg is written into the registry (the
// versions and paths the install registers, as stubs/RegImport reads it), each line
// "file > folder" of install.copy copies a file of the package into a folder, and it exits with
// the code in exitcode.txt (0 when there is none). Its arguments (-s, /q ...) are not used, but
// for "-extract": then it is a softpaq, whose package is the cabinet after the program in its own
// file, and it unpacks that into \SWSETUP\<its name> (on this host's root), where its Setup.exe
// runs next; -100 when it holds none.
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

class Installer
{
    static int Main(string[] args)
    {
        string self = typeof(Installer).Assembly.Location;
        string package = Path.GetDirectoryName(self);
        if (Array.IndexOf(args, "-extract") >= 0)
        {
            return Extract(self);
        }
        string registry = Path.Combine(package, "install.reg");
        if (File.Exists(registry))
        {
            Import(registry);
        }
        string copy = Path.Combine(package, "install.copy");
        foreach (string line in File.Exists(copy) ? File.ReadAllLines(copy) : new string[0])
        {
            string[] parts = line.Split('>');
            if (parts.Length == 2)
            {
                string folder = Environment.ExpandEnvironmentVariables(parts[1].Trim()).Replace('\\', Path.DirectorySeparatorChar);
                Directory.CreateDirectory(folder);
                File.Copy(Path.Combine(package, parts[0].Trim()), Path.Combine(folder, Path.GetFileName(parts[0].Trim())), true);
            }
        }
        string exitCode = Path.Combine(package, "exitcode.txt");
        return File.Exists(exitCode) ? int.Parse(File.ReadAllText(exitCode).Trim()) : 0;
    }

    // apart from Main, so that a softpaq, which has no RegImport beside it, can start
    static void Import(string registry)
    {
        RegImport.Main(new[] { registry });
    }

    static int Extract(string self)
    {
        byte[] file = File.ReadAllBytes(self);
        // a cabinet starts with "MSCF", four zero bytes and its length
        int start = Encoding.ASCII.GetString(file).IndexOf("MSCF\0\0\0\0", StringComparison.Ordinal);
        if (start < 0)
        {
            return -100;
        }
        string folder = Path.Combine(Path.GetPathRoot(self), "SWSETUP", Path.GetFileNameWithoutExtension(self));
        Directory.CreateDirectory(folder);
        string cab = folder + ".cab";
        using (FileStream stream = File.Create(cab))
        {
            stream.Write(file, start, BitConverter.ToInt32(file, start + 8));
        }
        Process extract = Process.Start("cabextract", "-q -d \"" + folder + "\" \"" + cab + "\"");
        extract.WaitForExit();
        File.Delete(cab);
        return extract.ExitCode;
    }
}
