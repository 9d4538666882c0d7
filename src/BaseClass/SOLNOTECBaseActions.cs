using System;

namespace SOLNOTEC.BaseClass;

/// <summary>
/// The events a device driver raises to its host, and its disposal.
/// </summary>
public class SOLNOTECBaseActions : IDisposable
{
    public Action<string>? onConsole;
    public Action<string, Exception>? onException;
    public Action<string>? onError;
    public Action? onInvalidIP;
    public Action? onBegin;
    public Action? onEnd;
    public Action<SOLNOTECLightDevice>? onAdd;
    public Action<SOLNOTECLightDevice>? onUpdate;

    public string Address { get; set; } = string.Empty;

    public virtual void Dispose() { }
}
