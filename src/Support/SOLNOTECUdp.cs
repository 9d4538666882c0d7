/*
 * Wraps one IPv4 datagram socket. Its settings come from the constructor and from localPort and
 * multicastAllInterfaces, which Start reads once, so those two must be set before Start. Start
 * creates and binds the socket and may join a multicast group. When receive is set, Start also
 * runs a background thread that reads until Dispose, and Send writes through the same socket.
 * Dispose sets its flag before closing the socket, so the error the blocked receive gets from the
 * closed socket is not reported.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support;

/// <summary>
/// One UDP socket. A listener binds its port on every interface and joins host when host is a
/// multicast group; otherwise it binds localPort (0 = any free port). Every datagram received
/// goes to onDataBytes with its source.
/// </summary>
public class SOLNOTECUdp : IDisposable
{
    public Action<IPEndPoint, byte[]>? onDataBytes;
    public Action<string, Exception>? onException;
    public Action<string>? onConsole;
    public int localPort;
    public bool multicastAllInterfaces;

    private readonly string _host;
    private readonly int _port;
    private readonly bool _listener;
    private readonly bool _broadcast;
    private readonly bool _reuseAddress;
    private readonly bool _receive;
    private Socket? _socket;
    private volatile bool _disposed;

    public SOLNOTECUdp(string host, int port, bool listener, bool broadcast, bool reuseAddress, bool receive)
    {
        _host = host;
        _port = port;
        _listener = listener;
        _broadcast = broadcast;
        _reuseAddress = reuseAddress;
        _receive = receive;
    }

    public void Start()
    {
        onConsole?.Invoke(string.Format("SOLNOTECUdp.Start host={0} port={1} listener={2}", _host, _port, _listener));
        Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        _socket = socket;
        socket.EnableBroadcast = _broadcast;
        if (_reuseAddress) socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        // A listener binds its fixed port. Any other socket binds localPort, and with the default
        // 0 the operating system picks a free port.
        socket.Bind(new IPEndPoint(IPAddress.Any, _listener ? _port : localPort));
        if (_listener && IPAddress.TryParse(_host, out IPAddress? group) && isMulticast(group)) join(socket, group);
        if (_receive) new Thread(receive) { IsBackground = true, Name = "SOLNOTECUdp " + _port }.Start();
    }

    private static bool isMulticast(IPAddress ip) => ip.AddressFamily == AddressFamily.InterNetwork && (ip.GetAddressBytes()[0] & 0xF0) == 0xE0;

    private void join(Socket socket, IPAddress group)
    {
        // Without multicastAllInterfaces the group is joined once with MulticastOption's default
        // local address, IPAddress.Any, leaving the choice of interface to the operating system.
        if (!multicastAllInterfaces) { socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group)); return; }
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            foreach (UnicastIPAddressInformation a in nic.GetIPProperties().UnicastAddresses)
            {
                if (a.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                // Each IPv4 address joins separately, so a failure on one interface is reported
                // and the rest are still tried.
                try { socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(group, a.Address)); }
                catch (Exception er) { onException?.Invoke("SOLNOTECUdp.join " + a.Address, er); }
            }
    }

    private void receive()
    {
        // One buffer serves every datagram. The handler gets a copy of the first n bytes, so it
        // can keep it after the next receive overwrites the buffer.
        byte[] buffer = new byte[2048];
        // After Dispose the blocked ReceiveFrom fails; the catch stays silent once _disposed is
        // set, and the loop then ends.
        while (!_disposed)
        {
            try
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int n = _socket!.ReceiveFrom(buffer, ref from);
                onDataBytes?.Invoke((IPEndPoint)from, buffer.AsSpan(0, n).ToArray());
            }
            catch (Exception er) { if (!_disposed) onException?.Invoke("SOLNOTECUdp.receive", er); }
        }
    }

    public void Send(byte[] data, IPEndPoint target)
    {
        onConsole?.Invoke(string.Format("SOLNOTECUdp.Send {0} bytes to {1}", data.Length, target));
        // Before Start, _socket is null, so nothing is sent and no error is raised.
        _socket?.SendTo(data, target);
    }

    public void Dispose()
    {
        // The flag must be set before the socket closes, or the receive thread would report the
        // resulting exception.
        _disposed = true;
        _socket?.Dispose();
    }
}
