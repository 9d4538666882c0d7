using System;

namespace SOLNOTEC.BaseClass;

/// <summary>
/// One light as the host sees it. The host sets I (0.0-1.0) and TT (fade in milliseconds), then
/// calls setOn, setOff or setI.
/// </summary>
public abstract class SOLNOTECLightDevice
{
    public Action<string>? onConsole;
    public Action<string, Exception>? onException;

    public string ID { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Manufacturer { get; set; } = string.Empty;
    public string Model { get; set; } = string.Empty;
    public bool isDimmable { get; set; }
    public SOLNOTECScale IScale { get; } = new();
    public int TTunitMs { get; set; }
    public bool isAvailable { get; set; }
    public bool isInitialized { get; set; }
    public bool isOn { get; set; }
    public double I { get; set; }
    public long TT { get; set; }

    public abstract void setOn();
    public abstract void setOff();
    public abstract void setI();
}

/// <summary>
/// The device's own range that I maps onto.
/// </summary>
public class SOLNOTECScale
{
    public int deviceMin;
    public int deviceMax;
}
