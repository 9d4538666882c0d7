// Starts the gateway stand-in on 127.0.0.1:
//   ZencontrolGateway [--port 5108] [--events 127.0.0.1:6969] [--label TEXT] [--version X.Y.Z] ADDRESS:TYPE:LABEL:ARC ...
using System.Net;
using ZencontrolGateway;

int port = 5108;
IPEndPoint events = new(IPAddress.Loopback, 6969);
string label = "Zencontrol stand-in", version = "1.0.0";
List<string> gear = new();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--events": events = IPEndPoint.Parse(args[++i]); break;
        case "--label": label = args[++i]; break;
        case "--version": version = args[++i]; break;
        default: gear.Add(args[i]); break;
    }
}
using Gateway gateway = new(port, events, label, version, gear);
Console.WriteLine($"gateway on 127.0.0.1:{gateway.Port}, events to {events}, gear {string.Join(" ", gear)}");
Thread.Sleep(Timeout.Infinite);
