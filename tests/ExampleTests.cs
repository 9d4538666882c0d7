using System.Net;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;
using ZencontrolGateway;

namespace Tests;

public class ExampleTests
{
    // Hands the example one line at a time, as a person would type them.
    private sealed class Typed(string text) : StringReader(text)
    {
        /// <summary>
        /// Waits 400 ms before each line, spacing the commands out in time as typing would.
        /// </summary>
        public override string? ReadLine() { Thread.Sleep(400); return base.ReadLine(); }
    }

    [Fact]
    public void Example_links_lists_and_drives_the_gateway()
    {
        using Gateway gateway = new(0, new IPEndPoint(IPAddress.Loopback, 6969), "Example", "1.0.0", ["3:64:Hall:254"]);
        StringWriter output = new();
        TextWriter before = Console.Out;
        Console.SetOut(output);
        // The gear `3:64:Hall:254` is address 3, type 64, label Hall, arc 254. `on 4` names an
        // address the gateway lacks, so the test expects "unknown light: on 4".
        Console.SetIn(new Typed("lights\nlevel 3 40 1000\nlights\non 4\nmode Eco\nquit\n"));
        try { Example.Program.Main(["127.0.0.1", gateway.Port.ToString()]); }
        finally { Console.SetOut(before); }
        string text = output.ToString();
        Assert.Contains("driver version: 1.0.0", text);
        Assert.Contains("licence required", text);
        Assert.Contains("added: Light ID=3 Name=\"Hall\"", text);
        // After `level 3 40 1000` the second lights listing is expected to show the light on at
        // level 40.
        Assert.Contains("Light ID=3 Name=\"Hall\" GearAddress=3 GearType=TYPE_LED State=On Level=40 Available=Yes", text);
        Assert.Contains("unknown light: on 4", text);
        Assert.Contains("mode: Eco", text);
        // The gateway must hold the arc the driver's own conversion gives for 40.
        Assert.Equal(SOLNOTEC.Device.Zencontrol.ZencontrolFrame.arc(40), gateway.Gear[3].Arc);
    }

    [Fact]
    public void Interlock_list_keeps_one_current_mode()
    {
        CPLLCSDKDeviceListInterlock modes = new(new Example.Program(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode");
        Assert.Equal("", modes.Current);
        modes.setMode("Eco");
        Assert.Equal("Eco", modes.Current);
        modes.setMode("Comfort");
        Assert.Equal("Comfort", modes.Current);
    }
}
