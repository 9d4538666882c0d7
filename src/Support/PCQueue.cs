using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support;

/// <summary>
/// A bounded producer-consumer queue: one worker thread hands the items in order to onDequeued.
/// </summary>
public class PCQueue<T> : IDisposable
{
    public Action<T>? onDequeued;

    private readonly BlockingCollection<T> _items;
    private readonly CancellationTokenSource _stop = new();

    public PCQueue(string name, ThreadPriority priority, int capacity)
    {
        _items = new BlockingCollection<T>(capacity);
        new Thread(work) { IsBackground = true, Name = name, Priority = priority }.Start();
    }

    /// <summary>False when the queue is full or disposed.</summary>
    public bool TryEnqueue(T item) => !_stop.IsCancellationRequested && _items.TryAdd(item);

    /// <summary>Never blocks: an item that finds the queue full is dropped.</summary>
    public void Enqueue(T item) => TryEnqueue(item);

    private void work()
    {
        try
        {
            foreach (T item in _items.GetConsumingEnumerable(_stop.Token))
            {
                try { onDequeued?.Invoke(item); } catch (Exception) { }
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose() => _stop.Cancel();
}
