// Stand-in for the Zencontrol DALI gateway, a device: it answers the driver's UDP commands from
// the gear given to it and sends level-change events, with its own few lines of the wire format:
//   request  04 Seq Cmd Addr D0 D1 D2 Checksum
//   reply    Type(A0 OK, A1 answer, A3 error) Seq Len Data... Checksum
//   event    'Z' 'C' Mac(6) Target(2) Type Len Data... Checksum      (checksum: XOR of the bytes before it)
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ZencontrolGateway;

public class Gear
{
    public uint Type;
    public string Label = "";
    public int Arc;
}

public class Gateway : IDisposable
{
    public readonly SortedDictionary<int, Gear> Gear = new();
    public byte Mode;
    private readonly UdpClient _udp;
    private readonly IPEndPoint _events;
    private readonly string _label;
    private readonly byte[] _version;

    public Gateway(int port, IPEndPoint events, string label, string version, IEnumerable<string> gear)
    {
        _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
        _events = events;
        _label = label;
        _version = version.Split('.').Select(byte.Parse).ToArray();
        foreach (string g in gear)
        {
            string[] p = g.Split(':');
            Gear[int.Parse(p[0])] = new Gear { Type = uint.Parse(p[1]), Label = p[2], Arc = int.Parse(p[3]) };
        }
        new Thread(serve) { IsBackground = true }.Start();
    }

    public int Port => ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;

    private static byte xor(IEnumerable<byte> bytes) => bytes.Aggregate((byte)0, (a, b) => (byte)(a ^ b));

    private void serve()
    {
        try
        {
            while (true)
            {
                IPEndPoint from = new(IPAddress.Any, 0);
                byte[] p = _udp.Receive(ref from);
                if (p.Length != 8 || p[0] != 0x04) continue;
                byte[] reply = answer(p);
                Console.WriteLine($"{from} cmd=0x{p[2]:X2} addr={p[3]} data={p[4]} {p[5]} {p[6]} -> {Convert.ToHexString(reply)}");
                _udp.Send(reply, from);
            }
        }
        catch (ObjectDisposedException) { }
        catch (SocketException) { }
    }

    private byte[] answer(byte[] p)
    {
        byte seq = p[1], cmd = p[2], addr = p[3];
        if (xor(p.Take(7)) != p[7]) return reply(0xA3, seq, 0x01);
        Gear.TryGetValue(addr, out Gear? g);
        switch (cmd)
        {
            case 0x1C: return reply(0xA1, seq, _version);
            case 0x07: return reply(0xA1, seq, Mode);
            case 0x08: Mode = addr; return reply(0xA0, seq);
            case 0x24: return reply(0xA1, seq, Encoding.UTF8.GetBytes(_label));
            case 0x1D:
                byte[] map = new byte[8];
                foreach (int a in Gear.Keys) map[a / 8] |= (byte)(1 << (a % 8));
                return reply(0xA1, seq, map);
            case 0xAC or 0x03 or 0xAA or 0xA2 or 0xB4 or 0xA9 when g == null: return reply(0xA3, seq, 0xB8);
            case 0xAC: return reply(0xA1, seq, BitConverter.GetBytes(g.Type));
            case 0x03: return reply(0xA1, seq, Encoding.UTF8.GetBytes(g.Label));
            case 0xAA: return reply(0xA1, seq, (byte)g.Arc);
            case 0xA2: setArc(addr, g, p[6]); return reply(0xA0, seq);
            case 0xB4: setArc(addr, g, p[4]); return reply(0xA0, seq);
            case 0xA9: setArc(addr, g, 0); return reply(0xA0, seq);
            default: return reply(0xA3, seq, 0x04);
        }
    }

    private static byte[] reply(byte type, byte seq, params byte[] data)
    {
        byte[] head = [type, seq, (byte)data.Length, .. data];
        return [.. head, xor(head)];
    }

    private void setArc(int address, Gear g, int arc)
    {
        if (arc == g.Arc) return;
        g.Arc = arc;
        if ((Mode & 0x01) == 0) return;
        // The MAC field of every event is all zeros, where the real gateway puts its own MAC
        // address.
        byte[] head = [0x5A, 0x43, 0, 0, 0, 0, 0, 1, 0, (byte)address, 0x03, 1, (byte)arc];
        _udp.Send([.. head, xor(head)], _events);
    }

    public void Dispose() => _udp.Dispose();
}
