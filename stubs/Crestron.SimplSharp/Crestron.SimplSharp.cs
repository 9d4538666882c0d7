// Stand-in for the control system's SDK (Crestron.SimplSharp): only the members the library
// calls, answered from this machine and from the run's environment.
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp;

public static class CrestronConsole
{
    public static void PrintLine(string message) => Console.WriteLine(message);

    // The reply is the environment variable named after the command; false when the run sets none.
    public static bool SendControlSystemCommand(string command, ref string reply)
    {
        reply = Environment.GetEnvironmentVariable(command) ?? string.Empty;
        return reply.Length > 0;
    }
}

public static class CrestronEthernetHelper
{
    public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

    // The MAC address of this machine's first non-loopback adapter, as hex pairs joined by ':'.
    public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
    {
        NetworkInterface? nic = NetworkInterface.GetAllNetworkInterfaces()
            .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        return nic == null ? string.Empty : string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
    }
}
