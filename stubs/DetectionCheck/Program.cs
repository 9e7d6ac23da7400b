// Stand-in for a message's detection program (not part of the product). The service gives it
// its condition as its first argument, "<HKLM key>/<value>=<text>" ("/" between the key's
// parts): it exits with 1 (the message applies) when that registry value holds the text, 0 when
// it does not, 2 when the condition cannot be read. The arguments the client adds after it are
// not used.
using System;
using Microsoft.Win32;

class DetectionCheck
{
    static int Main(string[] args)
    {
        string condition = args.Length > 0 ? args[0].Replace('/', '\\') : "";
        int equals = condition.IndexOf('=');
        int slash = equals > 0 ? condition.LastIndexOf('\\', equals) : -1;
        if (slash <= 0)
        {
            return 2;
        }
        using (RegistryKey key = Registry.LocalMachine.OpenSubKey(condition.Substring(0, slash)))
        {
            object value = key == null ? null : key.GetValue(condition.Substring(slash + 1, equals - slash - 1));
            return value != null && value.ToString() == condition.Substring(equals + 1) ? 1 : 0;
        }
    }
}
