using System;
using System.Text.RegularExpressions;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    // ======================================================================
    //   Home version - read once from the control system's "Version"
    //   command. The command is issued on the first ask and on later asks
    //   until a version was read; after three attempts at most once a minute.
    // ======================================================================
    public static class SOLNOTECHomeVersion
    {
        // Optional. Wire onException so a bug inside this class goes
        // somewhere.
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        private static int major;
        private static int minor;
        private static int attempts;
        private static int lastAttempt;
        private static readonly object sync = new object();
        private static string versionText = "";

        // "" while not read yet (or the last answer did not parse).
        public static string version()
        {
            onConsole?.Invoke("[DEV]    SOLNOTECHomeVersion.version()");
            // The lock keeps ask's static counters and version fields consistent across threads.
            lock (sync) { ask(); return versionText; }
        }

        // TRUE when the home is known to be at least this version; while the
        // version is unknown, the caller's own `unknown`.
        public static bool atLeast(int major, int minor, bool unknown = false)
        {
            onConsole?.Invoke($"[DEV]    SOLNOTECHomeVersion.atLeast({major}, {minor})");
            lock (sync)
            {
                ask();
                // While the version is unknown, the caller's default decides.
                if (versionText == "") return unknown;
                return SOLNOTECHomeVersion.major > major || (SOLNOTECHomeVersion.major == major && SOLNOTECHomeVersion.minor >= minor);
            }
        }

        private static void ask()
        {
            if (versionText != "") return;
            // The first three attempts run unthrottled, after that at most one per 60 s. Unchecked
            // int subtraction keeps the TickCount interval right across wraparound.
            if (attempts >= 3 && Environment.TickCount - lastAttempt < 60000) return;
            attempts++;
            // Counted before the command runs, so a throwing command still counts as an attempt.
            lastAttempt = Environment.TickCount;
            onConsole?.Invoke($"[CHAR]   SOLNOTECHomeVersion.ask() it issue={attempts}");
            try
            {
                var answer = "";
                var answered = CrestronConsole.SendControlSystemCommand("Version", ref answer);
                var match = findVersion(answer);
                onConsole?.Invoke($"[CHAR]   SOLNOTECHomeVersion.ask() done answered={answered} matched={match.Success}");
                // A non-matching answer leaves versionText "", so a later ask tries again.
                if (!match.Success) return;

                major = int.Parse(match.Groups[2].Value);
                minor = int.Parse(match.Groups[3].Value);
                // versionText is set last, so it is never non-empty while major and minor are
                // unset. A number too large for int throws in Parse and goes to onException.
                versionText = match.Groups[1].Value;
            }
            catch (Exception err) { onException?.Invoke("CrestronConsole.Version", err); }
        }

        // Looks for the version after each name in turn; the first match wins.
        private static Match findVersion(string answer)
        {
            onConsole?.Invoke("[CHAR]   SOLNOTECHomeVersion.adw()");
            var match = Match.Empty;
            foreach (var name in new[] { "Home", "SOLNOTECHome" })
            {
                // Example: "Home v4.2.1" gives group 1 "4.2.1", major 4 and minor 2. A comma is
                // also accepted as separator.
                match = Regex.Match(answer ?? "", Regex.Escape(name) + @"[^\d]*((\d+)[.,](\d+)[.,\d]*)");
                if (match.Success) break;
            }
            return match;
        }
    }
}
