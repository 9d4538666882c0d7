// Plays the control-system program's part: loads the driver with the debug switch and the licence
// helpers, links it to a gateway and drives it with one command a line from standard input.
//   Example HOST [PORT] [--debug]
using System;
using System.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Zencontrol;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;

namespace Example;

/// <summary>
/// Implements the empty owner interface only so that `new Program()` can be handed to the mode list
/// as its owner.
/// </summary>
public class Program : ICPLLCOwner
{
    public static void Main(string[] args)
    {
        string[] positional = args.Where(a => a != "--debug").ToArray();
        System.Reflection.Assembly library = typeof(SOLNOTECZencontrol).Assembly;

        using SOLNOTECDebugSwitch debug = new(library, "Zencontrol", args.Contains("--debug"));
        debug.Start();
        Console.WriteLine("home version: " + SOLNOTECHomeVersion.version());
        Console.WriteLine("driver version: " + debug.driverVersion);
        Console.WriteLine(SOLNOTECLicenseFiles.licenseRequired(library) == true ? "licence required" : "no licence required");
        SOLNOTECLicenseFiles.ensureDirs();
        foreach (SkuKey entry in SOLNOTECLicenseFiles.list("license"))
            Console.WriteLine($"licence entry: sku={entry.sku} key={entry.key} id={entry.id} version={entry.version} bundle={entry.bundle}");

        using SOLNOTECZencontrol driver = new();
        debug.onChanged = driver.setTesting;
        driver.setConsole(debug.Log);
        driver.onBegin = () => Console.WriteLine("discovery begins");
        driver.onAdd = light => Console.WriteLine("added: " + light);
        driver.onUpdate = light => Console.WriteLine("updated: " + light);
        driver.onEnd = () => Console.WriteLine("discovery ends");
        driver.onError = message => Console.WriteLine("error: " + message);
        driver.onInvalidIP = () => Console.WriteLine("invalid IP address");
        driver.onException = (action, er) => Console.WriteLine($"exception in {action}: {er.Message}");
        // With no arguments the host is the empty string, and it is still passed to Link.
        string host = positional.FirstOrDefault() ?? string.Empty;
        // A port word that is not a number makes int.Parse throw a FormatException before anything
        // is linked.
        int port = positional.Length > 1 ? int.Parse(positional[1]) : SOLNOTECZencontrol.defaultPort;
        Console.WriteLine("linked: " + driver.Link(host, port));

        CPLLCSDKDeviceListInterlock modes = new(new Program(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode");
        string? line;
        // Ends at the end of input, when ReadLine gives null, or at a line that reads quit, with
        // spaces around it allowed.
        while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
        {
            string[] w = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) continue;
            // A missing word gives otherwise. A word that is not a number throws a
            // FormatException, which nothing here catches, so it ends Main.
            int number(int i, int otherwise = 0) => w.Length > i ? int.Parse(w[i]) : otherwise;
            // A light is looked up by the gear address in the second word, and only for on, off
            // and level. A missing address becomes -1.
            ZencontrolLight? light = w[0] is "on" or "off" or "level" ? driver.Lights.FirstOrDefault(l => l.GearAddress == number(1, -1)) : null;
            switch (w[0])
            {
                case "lights": driver.Lights.ForEach(l => Console.WriteLine(l)); break;
                // Cases are tried in order, so this guard must stay ahead of the on, off and level
                // cases; those three then only run with a light that is not null.
                case "on" or "off" or "level" when light == null: Console.WriteLine("unknown light: " + line); break;
                case "on": light.TT = number(2); light.setOn(); break;
                case "off": light.TT = number(2); light.setOff(); break;
                case "level": light.TT = number(3); light.I = number(2) / 100d; light.setI(); break;
                case "read": driver.readLevel(number(1)); break;
                case "refresh": driver.refresh(); break;
                // The first word after send is read as hex, so `send 1C 0` passes 0x1C. The other
                // four numbers default to 0, and a missing first word throws.
                case "send": driver.send(Convert.ToByte(w[1], 16), number(2), number(3), number(4), number(5)); break;
                // A mode command with no name sets the empty mode.
                case "mode": modes.setMode(w.Length > 1 ? w[1] : string.Empty); Console.WriteLine("mode: " + modes.Current); break;
                default: Console.WriteLine("unknown command: " + line); break;
            }
        }
    }
}
