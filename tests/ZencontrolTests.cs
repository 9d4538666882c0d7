/*
 * Integration tests run SOLNOTECZencontrol against a simulated Gateway on loopback. Each driver
 * callback is recorded as a text line in a shared log, and the tests poll the log until the
 * expected lines appear. Every test links first. It then checks discovery, commands, events, error
 * replies or status polling. It does this by comparing the logged lines with the arc levels stored
 * in gateway.Gear.
 */
using System.Net;
using System.Net.Sockets;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Zencontrol;
using Xunit;
using ZencontrolGateway;

// The driver's event listener has the fixed port 6969, and some tests read the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class ZencontrolTests : IDisposable
{
    /// <summary>
    /// Gear entries 5 and 6 never show up in the discovery log below; the others are added with ID,
    /// name and arc 254, 0 or 127 shown as 100, 0 or 50.
    /// </summary>
    private Gateway gateway = new(0, new IPEndPoint(IPAddress.Loopback, 6969), "Test gateway", "2.3.4",
        ["1:64:Kitchen:254", "2:128:Porch:0", "5:2:Exit:254", "6:0:Nothing:0", "7:256:Strip:127"]);
    private readonly SOLNOTECZencontrol driver = new();
    private readonly List<string> log = new();

    public ZencontrolTests()
    {
        // waitFor polls the log while callbacks append to it, so every access to log takes its
        // lock.
        void add(string line) { lock (log) log.Add(line); }
        driver.onBegin = () => add("begin");
        driver.onEnd = () => add("end");
        driver.onAdd = l => add($"add {l.ID} {l.Name} {((ZencontrolLight)l).Level}");
        driver.onUpdate = l => add($"update {l.ID} {((ZencontrolLight)l).Level} {l.isAvailable}");
        driver.onError = e => add("error");
        driver.onInvalidIP = () => add("invalid");
    }

    public void Dispose() { driver.Dispose(); gateway.Dispose(); }

    private int count(string line) { lock (log) return log.Count(l => l == line); }

    /// <summary>
    /// Polls every 50 ms for up to seconds*20 tries, 100 tries by default. It then fails with the
    /// whole log in the message.
    /// </summary>
    private void waitFor(string line, int times = 1, int seconds = 5)
    {
        for (int i = 0; i < seconds * 20 && count(line) < times; i++) Thread.Sleep(50);
        lock (log) Assert.True(count(line) >= times, $"no '{line}' in: {string.Join(" | ", log)}");
    }

    /// <summary>
    /// Link must return true and discovery must finish with its first "end".
    /// </summary>
    private void link()
    {
        Assert.True(driver.Link("127.0.0.1", gateway.Port));
        waitFor("end");
    }

    [Fact]
    public void Link_refuses_what_is_no_IPv4_literal_and_fails_without_answer()
    {
        foreach (string host in new[] { "", " ", "::1", "gateway.local" }) Assert.False(driver.Link(host, gateway.Port));
        // Each of the four refused hosts raises onInvalidIP once.
        Assert.Equal(4, count("invalid"));
        // Nothing answers on 5108 here: the out-of-range port falls back to it and the link fails.
        Assert.False(driver.Link("127.0.0.1", 70000));
        // After the port 70000 falls back, Port keeps the default.
        Assert.Equal(SOLNOTECZencontrol.defaultPort, driver.Port);
        Assert.False(driver.isConnected);
    }

    [Fact]
    public void Discovery_adds_dimmable_and_relay_gear_and_refresh_reports_only_changes()
    {
        link();
        // The exact order shows that discovery is bracketed by begin and end.
        Assert.Equal(["begin", "add 1 Kitchen 100", "add 2 Porch 0", "add 7 Strip 50", "end"], log);
        Assert.Equal("Test gateway", driver.Label);
        gateway.Gear[7].Arc = 254;
        driver.refresh();
        waitFor("end", 2);
        // Skip(5) drops the discovery lines; only light 7, whose arc changed, is reported.
        Assert.Equal(["begin", "update 7 100 True", "end"], log.Skip(5));
    }

    [Fact]
    public void Lights_drive_the_gateway_with_their_fade_and_relays_switch()
    {
        link();
        ZencontrolLight kitchen = driver.Lights[0], porch = driver.Lights[1];
        kitchen.TT = 2600;
        kitchen.I = 0.25;
        kitchen.setI();
        // Level is 25 at once, before the gateway's update arrives.
        Assert.Equal(25, kitchen.Level);
        waitFor("update 1 25 True");
        kitchen.setOff();
        Assert.False(kitchen.isOn);
        porch.TT = 5000;
        porch.setOn();
        Assert.True(porch.isOn);
        // Gives the commands time to reach the gateway before its arcs are checked.
        Thread.Sleep(500);
        Assert.Equal(0, gateway.Gear[1].Arc);
        Assert.Equal(254, gateway.Gear[2].Arc);
        kitchen.setOn();
        porch.setOff();
        Thread.Sleep(500);
        // setOn goes back to the last level the light was on at.
        Assert.Equal(ZencontrolFrame.arc(25), gateway.Gear[1].Arc);
        Assert.Equal(0, gateway.Gear[2].Arc);
        // Without a fade the level is set at once, at the arc asked for.
        driver.setLevel(7, 30, -1);
        Thread.Sleep(500);
        Assert.Equal(ZencontrolFrame.arc(30), gateway.Gear[7].Arc);
    }

    [Fact]
    public void Gateway_events_and_level_reads_update_the_light()
    {
        link();
        // A raw arc-level command: the gateway applies it and reports the change as an event.
        driver.send(ZencontrolFrame.cArcLevel, 7, 0, 0, 254);
        waitFor("update 7 100 True");
        gateway.Gear[1].Arc = 127;
        // Reads arc 127 back from the gateway; it is logged as 50 percent.
        driver.readLevel(1);
        waitFor("update 1 50 True");
        // Type 11 carries the level in its second data byte.
        byte[] head = [0x5A, 0x43, 0, 0, 0, 0, 0, 1, 0, 7, 0x0B, 2, 0x01, 0];
        using UdpClient udp = new();
        // Sent to port 6969 from a separate socket with the checksum appended, as a gateway would
        // send an event.
        udp.Send([.. head, ZencontrolFrame.checksum(head, head.Length)], new IPEndPoint(IPAddress.Loopback, 6969));
        waitFor("update 7 0 True");
    }

    [Fact]
    public void An_error_reply_to_a_raw_command_raises_onError()
    {
        link();
        driver.send(0x55, 1);
        driver.send(ZencontrolFrame.cOff, 9);
        // Both commands are expected to draw an error reply.
        waitFor("error", 2);
    }

    [Fact]
    public void Status_poll_refreshes_marks_lights_unavailable_and_reconnects()
    {
        link();
        // Event emit off: the next poll, 30 s after Link, queues a refresh.
        driver.send(ZencontrolFrame.cEventEmit, 0);
        // The 40 s limit covers the 30 s poll.
        waitFor("begin", 2, 40);
        waitFor("end", 2);
        int port = gateway.Port;
        // With the gateway gone, a later poll marks light 1 unavailable, keeping its level 100.
        gateway.Dispose();
        waitFor("update 1 100 False", 1, 40);
        Assert.False(driver.isConnected);
        // A new gateway on the same port lets a later poll reconnect.
        gateway = new(port, new IPEndPoint(IPAddress.Loopback, 6969), "Test gateway", "2.3.4", ["1:64:Kitchen:254"]);
        waitFor("update 1 100 True", 1, 40);
        Assert.True(driver.isConnected);
    }
}
