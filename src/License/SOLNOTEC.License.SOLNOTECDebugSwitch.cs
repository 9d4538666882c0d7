using SOLNOTEC.Support;
using Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
{
    // ======================================================================
    //   Debug logging switch for one driver module.
    //
    //   Logging is on while the driver was started with atStart, while the
    //   optional alsoOn cause reports true, or while either flag file - the
    //   module's own or the shared one - is set.
    // ======================================================================
    public class SOLNOTECDebugSwitch : IDisposable
    {
        // Optional callbacks.
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;

        // One more cause OR-ed into isOn beside the flags and atStart, polled
        // every 30 seconds once Start has run.
        public Func<bool> alsoOn;

        private Assembly assembly;
        private string module;
        private bool atStart;
        private SOLNOTECFileFlag moduleFlag;
        private SOLNOTECFileFlag sharedFlag;
        private SOLNOTECPolling polling;
        private bool alsoOnState;
        private bool disposed;
        private readonly object sync = new object();

        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
        {
            this.assembly = assembly;
            this.module = module;
            this.atStart = atStart;

            Logger = new SOLNOTECLogger();

            isOn = atStart;
            // The logger starts here when atStart is set, before Start has read any flag file.
            if (isOn) StartLogging();
        }
        public SOLNOTECLogger Logger { get; private set; }

        // Whether this module's logging is on.
        public bool isOn { get; private set; }

        // Version of the driver assembly; "ERROR" until read, or when it
        // cannot be read.
        public string driverVersion { get; private set; } = "ERROR";

        public void Dispose()
        {
            onConsole?.Invoke("DIAGS dispose=1");
            disposed = true;
            // disposed is set first, so a poll or flag callback that arrives later returns at its
            // own check.
            polling?.Dispose();
            moduleFlag?.Dispose();
            sharedFlag?.Dispose();
            Logger?.Stop();
        }

        public void Start()
        {
            var name = assembly.GetName().Name;

            driverVersion = SOLNOTECLicenseFiles.driverVersion(assembly);
            if (driverVersion == "") driverVersion = "ERROR";
            onConsole?.Invoke("DIAGS module=" + name);

            // Printed here because update never prints for atStart alone: isOn is already true, so
            // update returns before its own print.
            if (atStart) CrestronConsole.PrintLine(module + " " + driverVersion + " DIAGS atStart=1");

            // ---- Watch the flag files.
            moduleFlag = new SOLNOTECFileFlag("dev", name);
            // The shared flag, "LOGFILE" in dev, turns logging on for every module that watches
            // it.
            sharedFlag = new SOLNOTECFileFlag("dev", "LOGFILE");

            // Both flags feed the same update, which ORs them with the other causes.
            foreach (var flag in new[] { moduleFlag, sharedFlag })
            {
                flag.onException = flagException;
                flag.onChanged = flagChanged;
                flag.Start();
            }
            if (alsoOn != null)
            {
                polling = new SOLNOTECPolling();
                polling.lowPriority = false;
                polling.onException = pollException;
                polling.onTimedout = poll;
                // Polls every 30 s; the direct poll() call picks up the current state without
                // waiting.
                polling.Start(30);
                poll();
            }
        }

        // Reads the alsoOn cause and updates the switch when it changed.
        private void poll()
        {
            if (disposed) return;
            var shouldBeOn = false;
            try
            {
                // An alsoOn that throws counts as false.
                shouldBeOn = alsoOn?.Invoke() ?? false;
            }
            catch (Exception err)
            {
                onException?.Invoke("poll", err);
            }

            // Only a change reaches update, so a steady alsoOn costs nothing.
            if (shouldBeOn == alsoOnState) return;
            alsoOnState = shouldBeOn;
            update();
        }

        public void Log(string message)
        {
            Logger.Log(message);
        }

        // The one place logging is turned on.
        private void update()
        {
            onConsole?.Invoke("[DEV]    SOLNOTECDebugSwitch.agq() enter");
            if (disposed) return;
            bool on;
            // Computing and switching under one lock keeps concurrent flag and poll callbacks from
            // both starting or stopping the logger. onChanged runs outside the lock.
            lock (sync)
            {
                on = atStart || alsoOnState || (moduleFlag?.isSet == true) || (sharedFlag?.isSet == true);
                // Returning here also skips onChanged, so it fires only on a real change.
                if (on == isOn) return;

                CrestronConsole.PrintLine(module + " " + driverVersion + " DIAGS on=" + (on ? "1" : "0"));

                isOn = on;
                if (on) StartLogging();
                else Logger.Stop();
            }

            onChanged?.Invoke(on);
        }

        private void StartLogging()
        {
            Logger.Start();
            // A displayMessage already set by a caller is kept.
            if (Logger.displayMessage == null) Logger.displayMessage = print;
        }

        private void flagException(string module, Exception err)
        {
            onException?.Invoke(module, err);
        }

        private void flagChanged(bool isSet)
        {
            update();
        }

        private void pollException(string module, Exception err)
        {
            onException?.Invoke(module, err);
        }

        private void print(string message)
        {
            CrestronConsole.PrintLine(module + " " + message);
        }
    }
}
