// The host's part (what Android does for the app): installs the app on the Android stand-in,
// starts the panel, launches the MainLauncher activity and turns each command line into the
// user's action. Usage: mono Runner.exe [--data DIR] [--panel ADDRESS | --no-panel] [SSID:MHz ...]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stubs;

/// <summary>
/// Runs the app from the command line: it reads options and access points from args, installs the
/// app in a Host, optionally starts a Panel on the host's panel address, puts the access points on
/// the air, starts the launcher activity, then reads commands one line at a time until end of input
/// or quit. The first word of each command picks a Host action. Any exception a command throws is
/// printed after "? " and the loop goes on with the next line.
/// </summary>
static class Program
{
    static void Main(string[] args)
    {
        string data = "data", panelAddress = "127.0.0.1";
        bool panelOn = true;
        var accessPoints = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // --data and --panel take the next argument; when either is the last argument,
            // args[++i] runs past the end and throws before any host exists.
            if (args[i] == "--data") data = args[++i];
            else if (args[i] == "--panel") panelAddress = args[++i];
            else if (args[i] == "--no-panel") panelOn = false;
            else accessPoints.Add(args[i]);
        }

        using (var host = new Host(typeof(DrasaNor.MainActivity).Assembly, data, panelAddress))
        using (panelOn ? new Panel(host.PanelAddress) : null)
        {
            host.Air(accessPoints.ToArray());
            host.Start();
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Echoing piped input keeps each command in the printed transcript next to its
                // output.
                if (Console.IsInputRedirected) host.Print("> " + line);
                var words = line.Trim().Split(new[] { ' ' }, 3);
                // Example: "type pwd my secret" splits into at most three words, so second is
                // "pwd" and third keeps "my secret" with its space; rest is everything after the
                // first word, for commands whose name may contain spaces.
                string rest = line.Trim().Substring(words[0].Length).Trim(), second = words.ElementAtOrDefault(1), third = words.ElementAtOrDefault(2) ?? "";
                try
                {
                    switch (words[0])
                    {
                        case "": break;
                        case "show": host.Show(); break;
                        case "tap": host.Tap(rest); break;
                        case "type": host.Type(second, third); break;
                        case "check": host.Check(rest); break;
                        case "pick": host.Pick(second, third); break;
                        case "menu": host.Menu(rest); break;
                        case "up": host.Up(); break;
                        case "back": host.Back(); break;
                        case "allow": host.Answer(true); break;
                        case "deny": host.Answer(false); break;
                        case "ok": host.Ok(); break;
                        case "air": host.Air(rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); break;
                        case "wifi": host.WifiOn(rest == "on"); break;
                        // A non-numeric count makes int.Parse throw, which the catch below prints.
                        case "wait": Thread.Sleep(int.Parse(rest)); break;
                        default: host.Print("commands: show, tap NAME, type NAME TEXT, check NAME, pick NAME TEXT, menu [NAME], up, back, allow, deny, ok, air SSID:MHz..., wifi on|off, wait MS, quit"); break;
                    }
                }
                catch (Exception e)
                {
                    host.Print("? " + e.Message);
                }
            }
        }
    }
}
