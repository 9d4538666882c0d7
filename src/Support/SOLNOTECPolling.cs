using System;
using System.Threading;

namespace SOLNOTEC.Support;

/// <summary>
/// Calls onTimedout once every period on its own thread, the first call one period after Start.
/// A tick runs to its end before the next period starts, so ticks never overlap.
/// </summary>
public class SOLNOTECPolling : IDisposable
{
    public Action? onTimedout;
    public Action<string, Exception>? onException;
    public Action<string>? onConsole;
    public bool lowPriority = true;

    private readonly AutoResetEvent _restart = new(false);
    private Thread? _thread;
    private int _periodMs;
    private volatile bool _disposed;

    /// <summary>Starts the timer, or restarts the period of a running one.</summary>
    public void Start(int seconds)
    {
        onConsole?.Invoke(string.Format("SOLNOTECPolling.Start seconds={0}", seconds));
        lock (_restart)
        {
            _periodMs = seconds * 1000;
            if (_thread != null) { _restart.Set(); return; }
            _thread = new Thread(run) { IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
            _thread.Start();
        }
    }

    private void run()
    {
        while (!_disposed)
        {
            if (_restart.WaitOne(_periodMs) || _disposed) continue;
            onConsole?.Invoke("SOLNOTECPolling.tick");
            try { onTimedout?.Invoke(); }
            catch (Exception er) { onException?.Invoke("SOLNOTECPolling.tick", er); }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _restart.Set();
    }
}
