using System;
using System.Text;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.License
{
    // ======================================================================
    //   License key - computed from the dll name and the host's MAC address.
    // ======================================================================
    public static class SOLNOTECLicenseKey
    {
        // Optional. Wire onException so a bug inside this class goes
        // somewhere.
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        // The host's ethernet MAC address. "" if it cannot be read.
        public static string MAC()
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseKey.MAC()");
            try
            {
                // Adapter 0 is read. The value is upper-cased and a null becomes "".
                var m = (CrestronEthernetHelper.GetEthernetParameter(
                    CrestronEthernetHelper.ETHERNET_PARAMETER_TO_GET.GET_MAC_ADDRESS, 0) ?? "").Trim().ToUpperInvariant();
                if (m == "")
                    onConsole?.Invoke("[DEV]    SOLNOTECLicenseKey.MAC() no MAC known");
                return m;
            }
            catch (Exception err) { onException?.Invoke("[DEV]    SOLNOTECLicenseKey.MAC()", err); return ""; }
        }

        // The license key for one dll - always computed.
        public static string getKey(string dll, string mac)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseKey.getKey() dll=" + dll);
            try { return format(hash(dll, mac)); }
            catch (Exception err) { onException?.Invoke("SOLNOTECLicenseKey.getKey()", err); }
            return "";
        }

        // MD5 of "DLL+MAC" in UTF-16, as hex.
        private static string hash(string dll, string mac)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseKey.hash() dll=" + dll);
            // Both parts are upper-cased, so letter case in the dll name or MAC never changes the
            // key. A null dll or mac throws here, and getKey then returns "".
            var s = dll.ToUpperInvariant() + "+" + mac.ToUpperInvariant();

            var encode = Encoding.Unicode.GetEncoder();
            // UTF-16 uses two bytes per char, so s.Length * 2 is exactly enough.
            var bytes = new byte[s.Length * 2];
            encode.GetBytes(s.ToCharArray(), 0, s.Length, bytes, 0, true);

            return CPLLCMD5.computeHex(bytes, true);
        }

        // "XXXX-XXXX-XXXX-XXXX-XXXX-XXXX-XXXX" (34 characters) from the first
        // 28 hex digits.
        private static string format(string hex)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseKey.format()");
            var s = new StringBuilder();
            // Seven groups of four hex digits plus six dashes make 34 characters. A hash shorter
            // than 28 digits throws, and getKey returns "".
            for (int i = 0; i < 28; i += 4)
            {
                int j;
                for (j = i; j < 4 + i; j++)
                    s.Append(hex[j]);
                // Stops here so there is no dash after the last group.
                if (j == 28) break;
                s.Append('-');
            }
            return s.ToString();
        }
    }
}
