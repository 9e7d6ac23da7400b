// Stand-in setup tool, not part of the product: imports a regedit-style .reg file into the
// registry of this machine (Mono's file registry), the way an installed product would have
// left it. "[-KEY]" deletes a key tree, "[KEY]" creates one; "name"="text", "name"=dword:hex,
// "name"=hex:bytes, "name"=multi:a|b and "name"=- (delete the value) follow it; @ is the default value.
// %NAME% in a key or a text is replaced by that environment variable (the setup script exports the paths).
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;

public class RegImport
{
    public static int Main(string[] args)
    {
        RegistryKey key = null;
        foreach (string raw in File.ReadAllLines(args[0]))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith(";"))
            {
                continue;
            }
            if (line.StartsWith("[-"))
            {
                string path = Environment.ExpandEnvironmentVariables(line.Substring(2, line.Length - 3));
                Hive(ref path).DeleteSubKeyTree(path, false);
                key = null;
            }
            else if (line.StartsWith("["))
            {
                string path = Environment.ExpandEnvironmentVariables(line.Substring(1, line.Length - 2));
                key = Hive(ref path).CreateSubKey(path);
            }
            else
            {
                int eq = line.IndexOf("\"=", StringComparison.Ordinal) + 1;
                if (line.StartsWith("@="))
                {
                    eq = 1;
                }
                string name = eq == 1 ? "" : Unquote(line.Substring(0, eq));
                string data = line.Substring(eq + 1);
                if (data == "-")
                {
                    key.DeleteValue(name, false);
                }
                else if (data.StartsWith("dword:"))
                {
                    key.SetValue(name, Convert.ToInt32(data.Substring(6), 16), RegistryValueKind.DWord);
                }
                else if (data.StartsWith("hex:"))
                {
                    key.SetValue(name, data.Substring(4).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(b => Convert.ToByte(b, 16)).ToArray(), RegistryValueKind.Binary);
                }
                else if (data.StartsWith("multi:"))
                {
                    key.SetValue(name, data.Substring(6).Split('|'), RegistryValueKind.MultiString);
                }
                else
                {
                    key.SetValue(name, Environment.ExpandEnvironmentVariables(Unquote(data)), RegistryValueKind.String);
                }
            }
        }
        return 0;
    }

    static RegistryKey Hive(ref string path)
    {
        int slash = path.IndexOf('\\');
        string hive = path.Substring(0, slash);
        path = path.Substring(slash + 1);
        return hive == "HKEY_CURRENT_USER" ? Registry.CurrentUser : hive == "HKEY_USERS" ? Registry.Users : Registry.LocalMachine;
    }

    static string Unquote(string text)
    {
        return text.Substring(1, text.Length - 2).Replace("\\\\", "\\").Replace("\\\"", "\"");
    }
}
