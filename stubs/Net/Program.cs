// Stand-in for net.exe's service commands (not part of the product): "net stop <service>" and
// "net start <service>" record the service's state in $IXVEVO_STATE/services.json (default
// /tmp/ixvevo), one "stopped"/"running" and the time of the change per service. Exit code 2 when
// the service is in that state already.
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

class Net
{
    static int Main(string[] args)
    {
        string state = args[0].ToLowerInvariant() == "start" ? "running" : "stopped";
        string file = Path.Combine(Environment.GetEnvironmentVariable("IXVEVO_STATE") ?? "/tmp/ixvevo", "services.json");
        var json = new JavaScriptSerializer();
        var services = File.Exists(file) ? json.Deserialize<Dictionary<string, List<string>>>(File.ReadAllText(file))
                                         : new Dictionary<string, List<string>>();
        List<string> history;
        if (!services.TryGetValue(args[1], out history))
        {
            services[args[1]] = history = new List<string> { "running" };
        }
        if (history[history.Count - 1].StartsWith(state))
        {
            Console.Error.WriteLine("The service is already " + state + ".");
            return 2;
        }
        history.Add(state + " " + DateTime.Now.ToString("s"));
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, json.Serialize(services));
        Console.WriteLine("The " + args[1] + " service was " + (state == "running" ? "started" : "stopped") + " successfully.");
        return 0;
    }
}
