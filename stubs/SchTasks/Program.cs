// Stand-in for the Task Scheduler's command line schtasks.exe (not part of the product). It
// keeps the tasks in $IXVEVO_STATE/tasks.json (default /tmp/ixvevo): /Create (/TN /TR /SC /SD
// /ST), /Query and /Delete a task by /TN, /Change its next start (/SD /ST), and /Run it at once.
// Exit code 0, or 1 when the task does not exist.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// Keeps tasks as option maps in a JSON file rather than in the Task Scheduler, and /Query prints
/// only SUCCESS, where schtasks.exe lists the task's details.
/// </summary>
class SchTasks
{
    static int Main(string[] args)
    {
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i].StartsWith("/"))
            {
                options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("/") ? args[i + 1] : "";
            }
        }
        string file = Path.Combine(Environment.GetEnvironmentVariable("IXVEVO_STATE") ?? "/tmp/ixvevo", "tasks.json");
        var json = new JavaScriptSerializer();
        var tasks = File.Exists(file) ? json.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file))
                                      : new Dictionary<string, Dictionary<string, string>>();
        string name;
        options.TryGetValue("/TN", out name);
        string command = args.Length > 0 ? args[0].ToLowerInvariant() : "";
        if (command == "/create")
        {
            tasks[name] = new Dictionary<string, string>();
            foreach (string key in new[] { "/TR", "/SC", "/SD", "/ST", "/RU" })
            {
                string value;
                if (options.TryGetValue(key, out value))
                {
                    tasks[name][key.Substring(1)] = value;
                }
            }
        }
        else if (name == null || !tasks.ContainsKey(name))
        {
            Console.Error.WriteLine("ERROR: The system cannot find the file specified.");
            return 1;
        }
        else if (command == "/delete")
        {
            tasks.Remove(name);
        }
        else if (command == "/change")
        {
            tasks[name]["SD"] = options.ContainsKey("/SD") ? options["/SD"] : tasks[name].ContainsKey("SD") ? tasks[name]["SD"] : "";
            tasks[name]["ST"] = options.ContainsKey("/ST") ? options["/ST"] : tasks[name].ContainsKey("ST") ? tasks[name]["ST"] : "";
        }
        else if (command == "/run")
        {
            string line = tasks[name]["TR"];
            int end = line.StartsWith("\"") ? line.IndexOf('"', 1) : line.IndexOf(' ');
            string program = end < 0 ? line : line.Substring(0, end + (line.StartsWith("\"") ? 1 : 0));
            // /Run starts the program directly from this process, where schtasks.exe asks the
            // scheduler service to run the task.
            Process.Start(new ProcessStartInfo(program.Trim('"'), line.Substring(program.Length).Trim()) { UseShellExecute = false });
            tasks[name]["LastRun"] = DateTime.Now.ToString("s");
        }
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, json.Serialize(tasks));
        Console.WriteLine("SUCCESS");
        return 0;
    }
}
