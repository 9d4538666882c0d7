/*
 * Drives lights on a controller over UDP. Link accepts an IPv4 literal, opens a command socket and
 * an event listener on the frame's event port, starts polling and confirms the link with a version
 * query. Every request goes through sendRequest: it tags the frame with a one-byte sequence, parks
 * a Pending under that key and waits for receiveCommand to match the reply. Level changes and raw
 * commands run on one queue, and refreshes and level reads on another. Incoming events run on a
 * third queue. A generation counter, bumped on each new link, lets stale polls and refreshes drop
 * their results, and lights found by discovery live in a dictionary keyed by address.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Device.Zencontrol;

public class SOLNOTECZencontrol : SOLNOTECBaseActions
{
    public const int defaultPort = ZencontrolFrame.cPort;
    private int _port = defaultPort;
    public int Port => _port;


    /// <summary>
    /// _lightsLock guards _lights, and _consoleLock guards _testing and the console wiring.
    /// _linkLock guards the socket, address and port fields that Link swaps and sendRequest
    /// snapshots.
    /// </summary>
    private readonly object _lightsLock = new();
    private readonly object _consoleLock = new();
    private readonly object _linkLock = new();
    private SOLNOTECUdp? _command;
    private SOLNOTECUdp? _eventListener;
    private IPAddress? _ip;
    private string _host = string.Empty;
    /// <summary>
    /// State of the command connection.
    /// </summary>
    private volatile bool _connected;
    public bool isConnected => _connected;

    private volatile bool _refused;
    public bool Refused => _refused;

    /// <summary>
    /// Incremented only under the _pending lock, and wraps from 255 back to 0, so a sequence number
    /// is reused after 256 requests.
    /// </summary>
    private byte _sequence;
    private bool _testing;
    private readonly PCQueue<ZencontrolFrame> _events = new(aj.jp(334036999), ThreadPriority.Normal, 100);
    private readonly PCQueue<System.Action> _commands = new(aj.jp(334037022), ThreadPriority.Normal, 1000);
    private readonly PCQueue<System.Action> _refreshQueue = new(aj.jp(334037013), ThreadPriority.Normal, 500);
    private readonly SOLNOTECPolling _polling = new();
    private readonly Dictionary<byte, Pending> _pending = new();
    private readonly Dictionary<int, ZencontrolLight> _lights = new();
    private readonly HashSet<int> _levelReads = new();
    /// <summary>
    /// _generation goes up on every Link that replaces the sockets. _refreshGeneration is 0 when no
    /// refresh is queued or running; otherwise it holds the generation that refresh belongs to.
    /// </summary>
    private int _generation;
    private int _refreshGeneration;
    private volatile bool _disposed;
    private string _label = string.Empty;
    private string _version = string.Empty;

    /// <summary>
    /// Wires the queue and polling callbacks before any Link. The command and refresh queues simply
    /// invoke each dequeued action.
    /// </summary>
    public SOLNOTECZencontrol()
    {
        _events.onDequeued = handleEvent;
        _commands.onDequeued = action => action();
        _refreshQueue.onDequeued = action => action();
        _polling.onTimedout = pollStatus;
        _polling.onException = pollingFailed;
    }

    public string Label => _label;

    private void setLabel(string label) => _label = label;
    public string Version => _version;

    private void setVersion(string version) => _version = version;

    /// <summary>
    /// Returns a copy sorted by GearAddress, so callers can iterate it without holding _lightsLock.
    /// </summary>
    public List<ZencontrolLight> Lights { get { lock (_lightsLock) { return _lights.Values.OrderBy(light => light.GearAddress).ToList(); } } }

    /// <summary>
    /// _disposed is set first so sendRequest and the refresh loop stop issuing requests. Polling
    /// stops before the sockets close. Every pending wait is then signalled, so a thread blocked
    /// for up to 1500 ms returns at once with no reply.
    /// </summary>
    public override void Dispose()
    {
        onConsole?.Invoke(aj.jp(334037098));
        _disposed = true;
        _connected = false;
        _polling.Dispose();
        lock (_linkLock) closeSockets();
        lock (_pending) foreach (Pending pending in _pending.Values) pending.Signal.Set();
        _events.Dispose();
        _commands.Dispose();
        _refreshQueue.Dispose();
        base.Dispose();
    }

    public void setTesting(bool testing)
    {
        onConsole?.Invoke(string.Format(aj.jp(334037068), testing));
        // The console reaches the sockets and the poller only while testing is on; applyConsole
        // re-applies that choice.
        lock (_consoleLock) { _testing = testing; applyConsole(); }
    }

    public void setConsole(System.Action<string> console)
    {
        console?.Invoke(aj.jp(334037159));
        lock (_consoleLock) { onConsole = console; applyConsole(); }
        // Lights that already exist get the new console here; lights added later receive the
        // current onConsole in addOrUpdate.
        foreach (ZencontrolLight light in Lights) light.onConsole = console;
    }

    private void applyConsole()
    {
        onConsole?.Invoke(string.Format(aj.jp(334037126), _testing));
        // Monitor locks are re-entrant, so setTesting and setConsole can call this while they
        // already hold _consoleLock.
        lock (_consoleLock)
        {
            System.Action<string>? console = _testing ? onConsole : null;
            if (_command != null) _command.onConsole = console;
            if (_eventListener != null) _eventListener.onConsole = console;
            _polling.onConsole = console;
        }
    }

    /// <summary>
    /// Returns true only after the controller answers the version query. A port outside 1..65535
    /// falls back to defaultPort, so 0 or 70000 both become defaultPort. Host names fail TryParse
    /// and only raise onInvalidIP.
    /// </summary>
    public bool Link(string host, int port, bool testing = false)
    {
        onConsole?.Invoke(string.Format(aj.jp(334037216), host, port));
        lock (_consoleLock) _testing = testing;
        try
        {
            string addr = (host ?? string.Empty).Trim();
            int realport = port <= 0 || port > 65535 ? defaultPort : port;
            if (addr.Length == 0 || !IPAddress.TryParse(addr, out IPAddress? ip) || ip.AddressFamily != AddressFamily.InterNetwork)
            {
                onInvalidIP?.Invoke();
                return false;
            }
            lock (_linkLock)
            {
                if (_disposed) return false;
                // The same host and port with a live socket skips reconnecting and just reports
                // the current state.
                if (addr == _host && realport == _port && _command != null) { applyConsole(); return _connected; }
                closeSockets();
                markDisconnected();
                _refused = false;
                // Bumping the generation makes any poll or refresh still running for the old link
                // discard its result. Resetting _refreshGeneration lets the new link queue its own
                // refresh, and the old refresh's cleanup compares against its old generation, so
                // it cannot clear the new one.
                Interlocked.Increment(ref _generation);
                Interlocked.Exchange(ref _refreshGeneration, 0);
                _host = addr;
                _port = realport;
                _ip = ip;
                Address = addr;
                _command = new(addr, realport, false, false, true, true) { localPort = 0 };
                _command.onDataBytes = receiveCommand;
                _command.onException = commandFailed;
                _eventListener = new(aj.jp(334037213), ZencontrolFrame.cEventPort, true, false, true, true) { multicastAllInterfaces = true };
                _eventListener.onDataBytes = receiveEvent;
                _eventListener.onException = eventFailed;
                applyConsole();
                _command.Start();
                _eventListener.Start();
                _polling.Start(30);
            }
            // This runs outside _linkLock because sendRequest can wait several seconds and takes
            // that lock itself only briefly.
            ZencontrolFrame? reply = sendRequest(ZencontrolFrame.queryVersion);
            onConsole?.Invoke(string.Format(aj.jp(334037289), reply != null));
            if (reply == null) return false;
            // A refused reply still counts as connected. applyVersion clears _refused only for an
            // answer, so an error reply leaves the flag set.
            _refused = isRefused(reply);
            applyVersion(reply);
            markConnected();
            return true;
        }
        catch (System.Exception er) { onException?.Invoke(aj.jp(334037249), er); }
        return false;
    }

    private void closeSockets()
    {
        onConsole?.Invoke(aj.jp(334037350));
        try { _command?.Dispose(); _eventListener?.Dispose(); } catch (System.Exception er) { onException?.Invoke(aj.jp(334037350), er); }
        _command = null;
        _eventListener = null;
    }

    /// <summary>
    /// The generation is read before the request so that a Link made during the wait causes the
    /// reply to be ignored. No reply marks the link down. The first reply after that marks it up
    /// again, which queues a refresh.
    /// </summary>
    private void pollStatus()
    {
        onConsole?.Invoke(string.Format(aj.jp(334037316), _connected));
        if (_disposed || _command == null) return;
        int generation = Volatile.Read(ref _generation);
        ZencontrolFrame? reply = sendRequest(ZencontrolFrame.queryEventState);
        if (_disposed || generation != Volatile.Read(ref _generation)) return;
        if (reply == null) { if (_connected) onConsole?.Invoke(aj.jp(334037412)); markDisconnected(); return; }
        if (!_connected) { markConnected(); return; }
        // A reply that is not an answer or has no data gives status 0; the enabled bit is then
        // clear, so a refresh is queued.
        byte status = reply.isAnswer && reply.Data.Length > 0 ? reply.Data[0] : (byte)0;
        if ((status & ZencontrolFrame.mEnabled) == 0 || (status & ZencontrolFrame.mNoMulticast) != 0) { onConsole?.Invoke(string.Format(aj.jp(334037478), status)); queueRefresh(); }
    }

    private void markConnected()
    {
        onConsole?.Invoke(aj.jp(334040609));
        _connected = true;
        queueRefresh();
    }

    private void queueRefresh()
    {
        onConsole?.Invoke(aj.jp(334040577));
        int generation = Volatile.Read(ref _generation);
        // Only the caller that moves the value from 0 to the current generation queues a refresh.
        // For example, with generation 3 the first call sets it to 3 and later calls return until
        // the refresh finishes. If the queue rejects the action, the value goes back to 0 so a
        // later call can try again.
        if (Interlocked.CompareExchange(ref _refreshGeneration, generation, 0) != 0) return;
        if (!_refreshQueue.TryEnqueue(() => runRefresh(generation)))
        {
            Interlocked.CompareExchange(ref _refreshGeneration, 0, generation);
        }
    }

    public void refresh()
    {
        onConsole?.Invoke(string.Format(aj.jp(334040677), _connected));
        // Ignored while disconnected; markConnected queues a refresh once the link is back.
        if (_connected) queueRefresh();
    }
    private void runRefresh(int generation)
    {
        onConsole?.Invoke(string.Format(aj.jp(334040643), generation));
        try
        {
            bool current() => !_disposed && generation == Volatile.Read(ref _generation);

            // Asking the controller to enable events is retried until it says OK. No reply or a
            // refused reply ends quietly. Otherwise up to 73 sends are made with 72 five-second
            // sleeps between them, about six minutes, before onError. The finally block clears
            // _refreshGeneration only if it still holds this generation.
            int attempt = 0;
            while (current())
            {
                ZencontrolFrame? reply = sendRequest(ZencontrolFrame.enableEvents);
                if (reply == null) return;
                if (reply.isOK) break;
                if (checkRefused(reply)) return;
                if (attempt >= 72) { onError?.Invoke(aj.jp(334040737) + _host + aj.jp(334040733)); return; }
                onConsole?.Invoke(aj.jp(334040828));
                Thread.Sleep(5000);
                attempt++;
            }

            // The link may have been replaced during the sleeps.
            if (!current()) return;
            applyVersion(sendRequest(ZencontrolFrame.queryVersion));
            ZencontrolFrame? controllerLabel = sendRequest(ZencontrolFrame.queryControllerLabel);
            if (controllerLabel != null && controllerLabel.isAnswer) setLabel(ZencontrolFrame.text(controllerLabel.Data));
            applyStartFlags();
            discover(current);
        }
        catch (ThreadAbortException) { }
        catch (System.Exception er) { onException?.Invoke(aj.jp(334040892), er); }
        finally { Interlocked.CompareExchange(ref _refreshGeneration, 0, generation); }
    }

    private void applyStartFlags()
    {
        onConsole?.Invoke(aj.jp(334040862));
        ZencontrolFrame? reply = sendRequest(ZencontrolFrame.queryEventState);
        if (reply == null || !reply.isAnswer || reply.Data.Length == 0) return;
        byte status = reply.Data[0];
        // Keeps only the filtering and unicast bits of the current state and forces enabled; every
        // other bit, including no-multicast, is cleared. For example, unicast plus no-multicast
        // becomes unicast plus enabled.
        byte arguments = (byte)((status & (ZencontrolFrame.mFiltering | ZencontrolFrame.mUnicast)) | ZencontrolFrame.mEnabled);
        ZencontrolFrame? result = sendRequest(seq => ZencontrolFrame.setEventFlags(seq, arguments));
        onConsole?.Invoke(string.Format(aj.jp(334040929), status, arguments, result));
    }

    /// <summary>
    /// Queries DALI short addresses directly from the controller.
    /// </summary>
    private void discover(System.Func<bool> current)
    {
        onConsole?.Invoke(aj.jp(334041001));
        // Each address costs three requests: gear type, label and level. A level with no answer
        // becomes -1, which addOrUpdate ignores. onBegin and onEnd bracket the batch, with onEnd
        // in finally even when the generation check stops it early. Lights not in the list are
        // left as they are.
        ZencontrolFrame? found = sendRequest(ZencontrolFrame.queryGearAddresses);
        if (found == null || checkRefused(found)) return;
        List<int> addresses = found.isAnswer ? ZencontrolFrame.addresses(found.Data) : new();
        onBegin?.Invoke();
        int discovered = 0;
        try
        {
            foreach (int address in addresses)
            {
                if (!current()) return;
                ZencontrolFrame? gear = sendRequest(seq => ZencontrolFrame.queryGearType(seq, address));
                if (gear == null) continue;
                uint features = gear.isAnswer ? ZencontrolFrame.gearType(gear.Data) : 0;
                // Gear whose features are nothing but the tEmergency bit, or zero because no
                // answer came, is skipped. For example, features equal to tEmergency mask to 0.
                if ((features & ~ZencontrolFrame.tEmergency) == 0) continue;
                ZencontrolFrame? deviceLabel = sendRequest(seq => ZencontrolFrame.queryDeviceLabel(seq, address));
                string name = deviceLabel != null && deviceLabel.isAnswer ? ZencontrolFrame.text(deviceLabel.Data) : string.Empty;
                ZencontrolFrame? level = sendRequest(seq => ZencontrolFrame.queryLevel(seq, address));
                int arcLevel = level != null && level.isAnswer && level.Data.Length > 0 ? level.Data[0] : -1;
                addOrUpdate(address, features, name, arcLevel);
                discovered++;
            }
        }
        finally
        {
            onConsole?.Invoke(string.Format(aj.jp(334040970), Label, Version, discovered, addresses.Count));
            onEnd?.Invoke();
        }
    }

    private void applyVersion(ZencontrolFrame? reply)
    {
        onConsole?.Invoke(string.Format(aj.jp(334041030), reply));
        // A null reply is accepted because runRefresh passes the query result straight in. Any
        // answer clears _refused, and a version needs at least three data bytes.
        if (reply == null || !reply.isAnswer) return;
        _refused = false;
        if (reply.Data.Length >= 3)
        {
            setVersion(string.Format(aj.jp(334040100), reply.Data[0], reply.Data[1], reply.Data[2]));
        }
    }

    private bool isRefused(ZencontrolFrame reply)
    {
        onConsole?.Invoke(string.Format(aj.jp(334040114), reply));
        return reply != null && reply.isError && (reply.ErrorCode == ZencontrolFrame.ePaidFeature || reply.ErrorCode == ZencontrolFrame.eUnknownCommand);
    }

    private bool checkRefused(ZencontrolFrame reply)
    {
        onConsole?.Invoke(string.Format(aj.jp(334040080), reply));
        if (!isRefused(reply)) return false;
        // onError fires only when the flag goes from false to true, so repeated refusals are
        // reported once.
        bool changed = !_refused;
        _refused = true;
        if (changed) onError?.Invoke(string.Format(aj.jp(334040142), _host, reply.ErrorCode));
        return true;
    }

    private void addOrUpdate(int address, uint features, string name, int level)
    {
        onConsole?.Invoke(string.Format(aj.jp(334040311), address, features, name, level));
        bool added = false;
        ZencontrolLight light;
        // Only the dictionary access is locked; the setters and the add or update callbacks run
        // outside it. Each setter returns whether it changed something.
        lock (_lightsLock)
        {
            if (!_lights.TryGetValue(address, out light!))
            {
                light = new(this, address, features, name);
                light.onConsole = onConsole;
                light.onException = onException;
                _lights[address] = light;
                added = true;
            }
        }
        bool changed = light.setName(name);
        if (light.setType(features)) changed = true;
        // Accepts levels 0..254, so 255 and the -1 used for no answer are skipped. A new light
        // raises onAdd only, never onUpdate as well.
        if (level >= 0 && level <= 254)
        {
            if (light.setLevelPercent(ZencontrolFrame.percent(level))) changed = true;
        }
        if (light.setAvailable(true)) changed = true;
        if (added) onAdd?.Invoke(light);
        else if (changed) onUpdate?.Invoke(light);
    }

    /// <summary>
    /// Reads one short address level.
    /// </summary>
    public void readLevel(int address)
    {
        onConsole?.Invoke(string.Format(aj.jp(334040354), address));
        if (!_connected) return;
        // _levelReads holds each address with a read queued, so repeat calls do nothing until
        // readLevelNow starts and removes it. A call made during the read then queues another one.
        // If the queue refuses, the address is removed again.
        lock (_levelReads) { if (!_levelReads.Add(address)) return; }
        if (!_refreshQueue.TryEnqueue(() => readLevelNow(address)))
        {
            lock (_levelReads) _levelReads.Remove(address);
            onConsole?.Invoke(string.Format(aj.jp(334040349), address));
        }
    }

    private void readLevelNow(int address)
    {
        onConsole?.Invoke(string.Format(aj.jp(334040388), address));
        lock (_levelReads) _levelReads.Remove(address);
        ZencontrolFrame? reply = sendRequest(seq => ZencontrolFrame.queryLevel(seq, address));
        // A level byte of 255 is not applied.
        if (reply != null && reply.isAnswer && reply.Data.Length > 0 && reply.Data[0] <= 254) applyLevel(address, ZencontrolFrame.percent(reply.Data[0]));
    }

    private void markDisconnected()
    {
        onConsole?.Invoke(aj.jp(334040484));
        _connected = false;
        // Lights is a copy, so onUpdate runs without holding _lightsLock, and only for lights
        // whose availability actually changed.
        foreach (ZencontrolLight light in Lights) if (light.setAvailable(false)) onUpdate?.Invoke(light);
    }

    public void setLevel(int address, int percent, long fadeMs)
    {
        onConsole?.Invoke(string.Format(aj.jp(334040452), address, percent, fadeMs));
        int arc = ZencontrolFrame.arc(percent);
        int fade = ZencontrolFrame.fadeSeconds(fadeMs);
        System.Func<byte, byte[]> packet;
        // A non-negative fade uses a custom fade. Otherwise a positive arc sets the level directly
        // and an arc of 0 sends the off command; for example, percent 0 with fadeMs -1 sends off.
        if (fadeMs >= 0) packet = s => ZencontrolFrame.customFade(s, address, arc, fade);
        else if (arc > 0) packet = s => ZencontrolFrame.arcLevel(s, address, arc);
        else packet = s => ZencontrolFrame.request(s, ZencontrolFrame.cOff, address, 0, 0, 0);
        if (!_commands.TryEnqueue(() => execute(address, packet))) onConsole?.Invoke(string.Format(aj.jp(334040562), address));
    }

    public void send(byte code, int address, int d0 = 0, int d1 = 0, int d2 = 0)
    {
        onConsole?.Invoke(string.Format(aj.jp(334039610), code, address, d0, d1, d2));
        // Raw commands share the command queue with setLevel, so both run in the order they were
        // queued.
        _commands.TryEnqueue(() => execute(address, s => ZencontrolFrame.request(s, code, address, d0, d1, d2)));
    }

    private void execute(int address, System.Func<byte, byte[]> build)
    {
        onConsole?.Invoke(string.Format(aj.jp(334039656), address));
        // Checked when the command runs, so commands still queued when the link drops are
        // discarded.
        if (!_connected || _disposed) return;
        ZencontrolFrame? reply = sendRequest(build);
        onConsole?.Invoke(string.Format(aj.jp(334039621), address, reply));
        if (reply != null && reply.isError) onError?.Invoke(string.Format(aj.jp(334039741), address, reply.ErrorCode));
    }

    /// <summary>
    /// Sends one bounded command request and waits only for the matching sequence number.
    /// </summary>
    private ZencontrolFrame? sendRequest(System.Func<byte, byte[]> build)
    {
        onConsole?.Invoke(aj.jp(334039795));
        // Up to four rounds, each with a fresh sequence and up to two sends with a 1500 ms wait
        // after each, so a round can take about 3 s. Only a queue-full error starts another round,
        // after sleeping 50, 100, 200 and then 400 ms. Returns null if there is no socket, no
        // reply, disposal, or four queue-full replies in a row.
        for (int retry = 0; retry < 4; retry++)
        {
            SOLNOTECUdp? cmd;
            IPEndPoint? target;
            // A snapshot taken under the lock keeps a concurrent Link from swapping the socket or
            // address while this request is being sent.
            lock (_linkLock)
            {
                cmd = _command;
                target = _ip == null ? null : new IPEndPoint(_ip, _port);
            }
            if (cmd == null || target == null || _disposed) return null;
            Pending wait = new();
            byte seq;
            lock (_pending)
            {
                seq = _sequence++; _pending[seq] = wait;
            }
            ZencontrolFrame? reply = null;
            try
            {
                byte[] frame = build(seq);
                onConsole?.Invoke(aj.jp(334039764) + ZencontrolFrame.hex(frame));
                for (int attempt = 0; attempt < 2 && !_disposed; attempt++)
                {
                    cmd.Send(frame, target);
                    // When no reply arrives within 1500 ms, the same frame, with the same
                    // sequence, is sent once more.
                    if (wait.Signal.WaitOne(1500)) break;
                }
                reply = wait.Reply;
            }
            catch (System.Exception er) { onException?.Invoke(aj.jp(334039795), er); }
            finally
            {
                // The entry is removed only if it is still this wait, since after a wrap the same
                // sequence may belong to a newer request.
                lock (_pending) { if (_pending.TryGetValue(seq, out Pending current) && ReferenceEquals(current, wait)) _pending.Remove(seq); }
                wait.Signal.Close();
            }
            if (reply == null || !reply.isError || reply.ErrorCode != ZencontrolFrame.eQueueFull) return reply;
            Thread.Sleep(50 << retry);
        }
        return null;
    }

    private void receiveCommand(IPEndPoint src, byte[] data)
    {
        onConsole?.Invoke(string.Format(aj.jp(334039857), src, ZencontrolFrame.hex(data)));
        // Only packets from the linked address are used. Event frames are ignored here, and a
        // reply whose sequence is no longer pending is dropped.
        if (src == null || !src.Address.Equals(_ip)) return;
        ZencontrolFrame reply = ZencontrolFrame.parse(data);
        if (reply == null || reply.isEvent) return;
        lock (_pending)
        {
            if (!_pending.TryGetValue(reply.Seq, out Pending pending)) return;
            pending.Reply = reply;
            try { pending.Signal.Set(); } catch (System.ObjectDisposedException) { }
        }
    }

    private void receiveEvent(IPEndPoint src, byte[] data)
    {
        onConsole?.Invoke(string.Format(aj.jp(334039913), src, ZencontrolFrame.hex(data)));
        if (src == null || !src.Address.Equals(_ip)) return;
        ZencontrolFrame e = ZencontrolFrame.parse(data);
        // Matching events are handed to the event queue, so light updates run there rather than on
        // the socket's receive path.
        if (e != null && e.isEvent) _events.Enqueue(e);
    }

    private void handleEvent(ZencontrolFrame e)
    {
        onConsole?.Invoke(string.Format(aj.jp(334039900), e));
        try
        {
            // Only targets 0..63 with data are handled, and only the two level event types.
            if (e.Target < 0 || e.Target > 63 || e.Data.Length == 0) return;
            if (e.Type != ZencontrolFrame.evLevelV2 && e.Type != ZencontrolFrame.evLevel) return;
            // A V2 level event with at least two bytes carries the level in its second byte;
            // otherwise the first byte is used.
            byte level = e.Type == ZencontrolFrame.evLevelV2 && e.Data.Length >= 2 ? e.Data[1] : e.Data[0];
            if (level <= 254) applyLevel(e.Target, ZencontrolFrame.percent(level));
        }
        catch (ThreadAbortException) { }
        catch (System.Exception er) { onException?.Invoke(aj.jp(334039994), er); }
    }

    internal void applyLevel(int address, int percent)
    {
        onConsole?.Invoke(string.Format(aj.jp(334039964), address, percent));
        ZencontrolLight light;
        // Unknown addresses are ignored, because lights are created only by discovery.
        lock (_lightsLock) if (!_lights.TryGetValue(address, out light!)) return;
        // The && short-circuits, so a light is marked available only while connected. onUpdate
        // fires when the level changed or the light came back online.
        bool online = _connected && light.setAvailable(true);
        if (light.setLevelPercent(percent) || online) onUpdate?.Invoke(light);
    }

    /// <summary>
    /// These three forward socket and polling exceptions unchanged to onException.
    /// </summary>
    private void pollingFailed(string action, System.Exception er) => onException?.Invoke(action, er);
    private void commandFailed(string action, System.Exception er) => onException?.Invoke(action, er);
    private void eventFailed(string action, System.Exception er) => onException?.Invoke(action, er);

    /// <summary>One outstanding request, keyed by seq.</summary>
    private sealed class Pending
    {
        /// <summary>
        /// receiveCommand sets Reply before setting Signal, and sendRequest reads Reply only after
        /// waiting on Signal.
        /// </summary>
        public ZencontrolFrame? Reply;
        public readonly ManualResetEvent Signal = new(false);
    }
}
