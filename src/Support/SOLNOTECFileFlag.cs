using System;

namespace SOLNOTEC.Support;

/// <summary>
/// A flag that is set while its file exists. Start reads it, then checks it every few seconds and
/// raises onChanged on each change; a flag already set at Start counts as one.
/// </summary>
public class SOLNOTECFileFlag : IDisposable
{
    public Action<bool>? onChanged;
    public Action<string, Exception>? onException;

    private readonly string _folder;
    private readonly string _name;
    private readonly SOLNOTECPolling _polling = new();

    public SOLNOTECFileFlag(string folder, string name)
    {
        _folder = folder;
        _name = name;
        _polling.onTimedout = check;
        _polling.onException = (action, er) => onException?.Invoke(action, er);
    }

    public bool isSet { get; private set; }

    public void Start()
    {
        check();
        _polling.Start(2);
    }

    private void check()
    {
        bool set = SOLNOTECFile.Exists(_folder, _name);
        if (set == isSet) return;
        isSet = set;
        onChanged?.Invoke(set);
    }

    public void Dispose() => _polling.Dispose();
}
