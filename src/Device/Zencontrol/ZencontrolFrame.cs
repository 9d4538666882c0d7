using System;
using System.Collections.Generic;
using System.Text;

namespace SOLNOTEC.Device.Zencontrol
{
    // ======================================================================
    //   Frame codec.
    //
    //     OUTBOUND  Start(04) Seq Cmd Addr D0 D1 D2 Checksum   - 8 bytes
    //     REPLY     Type(A0-A3) Seq Len Data... Checksum
    //     EVENT     'Z' 'C' Mac(6) Target(2) Type Len Data... Checksum
    //
    //   These are pure static helpers: no I/O, no timers, so the whole codec
    //   is testable on its own.
    // ======================================================================
    public class ZencontrolFrame
    {
        // ---- Outbound command opcodes --------------------------------------
        public const byte cStart = 0x04;

        /// <summary>
        /// These opcodes only ever go out as byte 2 of a request, and parse classifies inbound
        /// datagrams by byte 0. So cArcLevel sharing 0xA2 with cNoAnswer does not mix them up.
        /// </summary>
        public const byte cCustomFade = 0xB4;
        public const byte cArcLevel = 0xA2;

        public const byte cOff = 0xA9;
        public const byte cQueryLevel = 0xAA;
        public const byte cGearType = 0xAC;

        // ---- Command replies ---------------------------------------------
        public const byte cOK = 0xA0;
        public const byte cAnswer = 0xA1;
        public const byte cNoAnswer = 0xA2;
        public const byte cError = 0xA3;
        /// <summary>
        /// Error codes arrive in Data[0] of a cError reply; ErrorCode reads them.
        /// </summary>
        public const byte eChecksum = 0x01;
        public const byte eUnknownCommand = 0x04;
        public const byte ePaidFeature = 0xB0;
        public const byte eQueueFull = 0xB3;
        public const byte eUnknownTarget = 0xB8;

        // ---- Answers to queries --------------------------------------
        public const byte cDeviceLabel = 0x03;
        public const byte cEventState = 0x07;
        public const byte cEventEmit = 0x08;
        public const byte cVersion = 0x1C;
        public const byte cGearAddresses = 0x1D;
        public const byte cControllerLabel = 0x24;
        public const byte cStartupComplete = 0x27;

        // ---- Bit masks ------------------------------------------------
        public const byte mEnabled = 0x01;
        public const byte mFiltering = 0x02;
        public const byte mUnicast = 0x40;
        public const byte mNoMulticast = 0x80;

        // ---- Event opcodes -------------------------------------------
        public const byte evLevel = 0x03;
        public const byte evLevelV2 = 0x0B;

        public const string cGroup = "239.255.90.67"; // event datagrams
        public const int cEventPort = 6969;
        public const int cPort = 5108;

        // DALI gear-type bits of the type word.
        public const uint tFluorescent = 0x00000001;
        public const uint tEmergency = 0x00000002;
        public const uint tHid = 0x00000004;
        public const uint tLowVoltageHalogen = 0x00000008;
        public const uint tIncandescent = 0x00000010;
        public const uint tDigitalSignal = 0x00000020;
        public const uint tLed = 0x00000040;
        public const uint tRelay = 0x00000080;
        public const uint tColour = 0x00000100;

        // ---- A decoded datagram ---------------------------------------
        public byte Type { get; private set; }

        public byte Seq { get; private set; }

        /// <summary>
        /// Never null, so ErrorCode, hex and callers can read Length without a null check.
        /// </summary>
        public byte[] Data { get; private set; } = new byte[0];

        public ZencontrolFrame()
        {
        }

        // DALI target of an event; -1 for replies.
        public int Target { get; private set; } = -1;

        // 12-digit hex MAC of the event source; empty otherwise.
        public string Mac { get; private set; } = string.Empty;

        public bool isEvent { get; private set; }

        // ---- Classification, so the driver reads code rather than opcodes
        public bool isOK
        {
            get { return Type == cOK; }
        }

        public bool isAnswer
        {
            get { return Type == cAnswer; }
        }

        public bool isNoAnswer
        {
            get { return Type == cNoAnswer; }
        }

        public bool isError
        {
            get { return Type == cError; }
        }

        // Data[0] of an error reply; 0 when there is none.
        public byte ErrorCode
        {
            get { return isError && Data.Length > 0 ? Data[0] : (byte)0; }
        }

        public override string ToString()
        {
            if (isEvent)
                return string.Format("<event type=0x{0:X2} target={1} mac={2} data={3}>",
                    Type, Target, Mac, hex(Data));

            return string.Format("<{0} seq={1} data={2}>", name(Type), Seq, hex(Data));
        }

        // ======================================================================
        //   BUILDING
        // ======================================================================
        public static byte[] request(byte seq, byte command,
            int address = 0, int d0 = 0, int d1 = 0, int d2 = 0)
        {
            // Always 8 bytes, and unused fields stay 0. The casts keep only the low byte, so an
            // address or data value above 255 wraps rather than throws.
            var p = new byte[8];
            p[0] = cStart;
            p[1] = seq;
            p[2] = command;
            p[3] = (byte)address;
            p[4] = (byte)d0;
            p[5] = (byte)d1;
            p[6] = (byte)d2;
            // XOR of bytes 0-6. Example: queryLevel(1, 5) is 04 01 AA 05 00 00 00, and 04^01^AA^05
            // = AA is the checksum.
            p[7] = checksum(p, 7);
            return p;
        }

        // Arc level with an explicit fade time. D0 carries the arc level, the
        // 16-bit seconds value rides D1:D2 big-endian (0-65535s).
        public static byte[] customFade(byte seq, int address, int arc, int seconds)
        {
            // The clamp keeps both halves within a byte. Example: 300 s goes out as D1=0x01,
            // D2=0x2C.
            var s = Math.Max(0, Math.Min(65535, seconds));
            return request(seq, cCustomFade, address,
                clampArc(arc), s >> 8, s & 0xFF);
        }

        // Immediate level; arc 0-254, where 0 is off.
        public static byte[] arcLevel(byte seq, int address, int arc)
        {
            // Here the arc travels in D2 with D0 and D1 zero, unlike customFade, which carries it
            // in D0.
            return request(seq, cArcLevel, address, 0, 0, clampArc(arc));
        }

        // Requests the driver sends while it links, discovers and polls.
        public static byte[] queryVersion(byte seq) { return request(seq, cVersion); }

        public static byte[] queryEventState(byte seq) { return request(seq, cEventState); }

        public static byte[] enableEvents(byte seq) { return request(seq, cEventEmit, mEnabled); }

        public static byte[] setEventFlags(byte seq, byte flags) { return request(seq, cEventEmit, flags); }

        public static byte[] queryControllerLabel(byte seq) { return request(seq, cControllerLabel); }

        public static byte[] queryGearAddresses(byte seq) { return request(seq, cGearAddresses); }

        public static byte[] queryGearType(byte seq, int address) { return request(seq, cGearType, address); }

        public static byte[] queryDeviceLabel(byte seq, int address) { return request(seq, cDeviceLabel, address); }

        public static byte[] queryLevel(byte seq, int address) { return request(seq, cQueryLevel, address); }

        /// <summary>
        /// XOR of the first count bytes, stopping at the array end when count is larger. Gives 0
        /// for an empty array or a count of 0.
        /// </summary>
        public static byte checksum(byte[] bytes, int count)
        {
            byte b = 0;
            for (var i = 0; i < count && i < bytes.Length; i++)
                b ^= bytes[i];
            return b;
        }

        // ======================================================================
        //   PARSING - returns null for anything malformed and for datagrams
        //   that are neither a reply nor an event.
        // ======================================================================
        public static ZencontrolFrame parse(byte[] b)
        {
            // Four bytes is the shortest reply: Type, Seq, Len=0, Checksum.
            if (b == null || b.Length < 4) return null;

            // An event starts with 'Z' 'C'. 0x5A lies outside A0-A3, so an event never passes as a
            // reply.
            if (b[0] == 0x5A && b[1] == 0x43)
            {
                if (b.Length < 13) return null; // 12-byte prefix + checksum

                var n = b[11];
                // n is taken from the datagram, so the length test must come before reading
                // b[12+n]. The checksum covers the whole 12-byte prefix plus the data; any bytes
                // after the checksum are ignored.
                if (b.Length < 13 + n || checksum(b, 12 + n) != b[12 + n]) return null;

                var data = new byte[n];
                Array.Copy(b, 12, data, 0, n);

                var frame = new ZencontrolFrame();
                frame.isEvent = true;
                // Twelve upper-case hex digits, with no separators.
                frame.Mac = string.Format("{0:X2}{1:X2}{2:X2}{3:X2}{4:X2}{5:X2}",
                    b[2], b[3], b[4], b[5], b[6], b[7]);
                // Target is big-endian, unlike the LSB-first address bitmap and type word.
                frame.Target = (b[8] << 8) | b[9];
                frame.Type = b[10];
                frame.Data = data;
                return frame;
            }

            // Reply: Type Seq Len Data Checksum. Only the four reply types
            // are replies.
            if (b[0] < cOK || b[0] > cError) return null;

            var len = b[2];
            // As with events, the bounds test guards the checksum read at b[3+len]. The checksum
            // covers Type, Seq, Len and the data.
            if (b.Length < 4 + len || checksum(b, 3 + len) != b[3 + len]) return null;

            var data2 = new byte[len];
            Array.Copy(b, 3, data2, 0, len);

            var frame2 = new ZencontrolFrame();
            frame2.Type = b[0];
            frame2.Seq = b[1];
            frame2.Data = data2;
            return frame2;
        }

        // ======================================================================
        //   GEAR ADDRESS BITMAP + GEAR TYPES
        // ======================================================================
        // The gear address bitmap: 8 bytes LSB-first, bit P of byte B is
        // address B*8 + P, giving 0-63.
        public static List<int> addresses(byte[] bitmap)
        {
            var a = new List<int>();
            if (bitmap == null) return a;

            // Bytes past the eighth are ignored, so results stay within 0-63. A shorter bitmap
            // just yields fewer addresses, and an empty one yields an empty list.
            for (var i = 0; i < bitmap.Length && i < 8; i++)
            {
                for (var p = 0; p < 8; p++)
                {
                    if ((bitmap[i] & (1 << p)) != 0)
                        a.Add(i * 8 + p);
                }
            }
            return a;
        }

        // The four type bytes, LSB-first.
        public static uint gearType(byte[] data)
        {
            uint t = 0;
            for (var i = 0; data != null && i < data.Length && i < 4; i++)
                t |= (uint)data[i] << (8 * i);
            return t;
        }

        // A relay reports TYPE_RELAY, optionally with the emergency bit, and
        // nothing else.
        public static bool isRelay(uint type)
        {
            // Example: 0x82 (relay plus emergency) is a relay, while 0xC0 (relay plus LED) is not.
            return (type & tRelay) != 0 && (type & ~(tRelay | tEmergency)) == 0;
        }

        // Human-readable gear type for the console and the light name.
        public static string typeName(uint type)
        {
            // The first matching test wins, so a word with several bits gets one name: colour
            // beats LED, and LED beats fluorescent. Emergency or digital-signal bits alone give
            // TYPE_UNKNOWN.
            if (isRelay(type)) return "TYPE_RELAY";
            if ((type & tColour) != 0) return "TYPE_COLOUR";
            if ((type & tLed) != 0) return "TYPE_LED";
            if ((type & tFluorescent) != 0) return "TYPE_FLUOR_DIMMABLE_ELECTRONIC";
            if ((type & tHid) != 0) return "TYPE_INTELLIGENT_HID";
            if ((type & tLowVoltageHalogen) != 0) return "TYPE_LOW_VOLTAGE_HALOGEN";
            if ((type & tIncandescent) != 0) return "TYPE_INCANDESCENT";
            return "TYPE_UNKNOWN";
        }

        // Reply data is UTF-8 and may be NUL-terminated; trim the terminator
        // and any padding.
        public static string text(byte[] data)
        {
            if (data == null || data.Length == 0) return string.Empty;
            // TrimEnd('\0') must come first because Trim() does not remove NUL, which is not
            // whitespace.
            return Encoding.UTF8.GetString(data).TrimEnd('\0').Trim();
        }

        // ======================================================================
        //   ARC / PERCENT
        //   Arc levels are 0-254 where 0 is off and 254 is full; percent is
        //   0-100. Any non-zero value maps to at least 1.
        // ======================================================================
        public static int arc(int percent)
        {
            var p = Math.Max(0, Math.Min(100, percent));
            if (p == 0) return 0;
            // Rounds half away from zero. Example: 50% gives 127 and 1% gives 3.
            return Math.Max(1, (int)Math.Round(p * 254d / 100d, MidpointRounding.AwayFromZero));
        }

        public static int percent(int arc)
        {
            var a = Math.Max(0, Math.Min(254, arc));
            if (a == 0) return 0;
            // The floor matters here. Arc 1 gives 0.39, which rounds to 0, and Max lifts it to 1
            // so a lit gear never reads 0%. Arc 127 gives 50.
            return Math.Max(1, (int)Math.Round(a * 100d / 254d, MidpointRounding.AwayFromZero));
        }

        // Clamp a value bound for the wire as an arc level (0-254).
        private static int clampArc(int b)
        {
            return Math.Max(0, Math.Min(254, b));
        }

        // Fade time in whole seconds from milliseconds, capped at 65535.
        // 0 = immediate.
        public static int fadeSeconds(long ms)
        {
            // Example: 1499 ms gives 1 s and 1500 ms gives 2 s. Anything from 1 to 499 ms rounds
            // to 0, meaning immediate.
            return ms <= 0 ? 0 : (int)Math.Min(65535d, Math.Round(ms / 1000d,
                MidpointRounding.AwayFromZero));
        }

        public static string name(byte type)
        {
            switch (type)
            {
                case cOK: return "OK";
                case cAnswer: return "ANSWER";
                case cNoAnswer: return "no-answer";
                case cError: return "ERROR";
                default: return string.Format("reply(0x{0:X2})", type);
            }
        }

        public static string hex(byte[] b)
        {
            if (b == null) return string.Empty;
            var s = new StringBuilder();
            foreach (var x in b) s.Append(string.Format("{0:X2} ", x));
            // Bytes are space-separated with the trailing space removed. Null or empty input gives
            // "".
            return s.ToString().Trim();
        }
    }
}
