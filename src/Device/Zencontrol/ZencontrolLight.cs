using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Device.Zencontrol
{
    // ======================================================================
    //   One DALI control gear, identified by its gear address. Levels are
    //   handled in percent (0-100) and map linearly onto the dimmer's 0.0-1.0.
    // ======================================================================
    public class ZencontrolLight : SOLNOTECLightDevice
    {
        private readonly SOLNOTECZencontrol driver;
        /// <summary>
        /// Starts at 100, so setOn before any level report drives the gear to full.
        /// </summary>
        private int lastOnPercent = 100;

        internal ZencontrolLight(SOLNOTECZencontrol driver, int gearAddress, uint gearType, string name)
        {
            this.driver = driver;
            GearAddress = gearAddress;
            GearType = gearType;

            // The ID is the gear address as a decimal string.
            ID = string.Format("{0}", gearAddress);
            Name = string.IsNullOrWhiteSpace(name) ? "Gear " + gearAddress : name.Trim();
            Manufacturer = "DALI";
            Model = "Gear - " + ZencontrolFrame.typeName(gearType);

            // Relays are on/off only; everything else is dimmable.
            isDimmable = !isRelay;
            // The 0-100 scale matches the percent used by driveTo and setLevelPercent.
            IScale.deviceMin = 0;
            IScale.deviceMax = 100;
            TTunitMs = 1000;

            // unavailable until the gear reports in
            isAvailable = false;
            isInitialized = true;
        }

        // DALI gear address.
        public int GearAddress { get; private set; }

        // 32-bit DALI gear-type word.
        public uint GearType { get; private set; }

        public bool isRelay
        {
            get { return ZencontrolFrame.isRelay(GearType); }
        }

        // Last level reported (0-100 percent), for the console summary.
        public int Level { get; private set; }

        public override string ToString()
        {
            return string.Format("Light ID={0} Name=\"{1}\" GearAddress={2} GearType={3} State={4} Level={5} Available={6}",
                ID, Name, GearAddress, ZencontrolFrame.typeName(GearType),
                isOn ? "On" : "Off", Level, isAvailable ? "Yes" : "No");
        }

        // Adopt a device label as the light name. Returns whether the name
        // changed.
        internal bool setName(string name)
        {
            onConsole?.Invoke("[Light] setName() ID=" + ID + " name=" + name);
            if (string.IsNullOrWhiteSpace(name) || name.Trim() == Name) return false;
            Name = name.Trim();
            return true;
        }

        // Adopt a gear-type word. Returns whether it changed.
        internal bool setType(uint type)
        {
            onConsole?.Invoke(string.Format("[Light] setType() ID={0} type={1}", ID, type));
            if (type == GearType) return false;
            GearType = type;
            Model = "Gear - " + ZencontrolFrame.typeName(type);
            isDimmable = !isRelay;
            return true;
        }

        // Returns whether availability changed.
        internal bool setAvailable(bool available)
        {
            onConsole?.Invoke(string.Format("[Light] setAvailable() ID={0} available={1}", ID, available));
            var changed = available != isAvailable;
            isAvailable = available;
            return changed;
        }

        // Level reported for the gear, in percent. Returns whether the state
        // changed.
        internal bool setLevelPercent(int percent)
        {
            onConsole?.Invoke(string.Format("[Light] setLevelPercent() ID={0} Arc='{1}'", ID, percent));
            var p = Math.Max(0, Math.Min(100, percent));
            if (isRelay) p = p > 0 ? 100 : 0; // ON/OFF only
            var on = p > 0;
            // True when either the on/off state or the level differs from before.
            var changed = on != isOn || p != Level;
            Level = p;
            // Only non-zero levels are remembered, so setOn after an off returns to the previous
            // level.
            if (on) lastOnPercent = p;
            I = p / 100d;
            isOn = on;
            return changed;
        }

        // --------------------------------------------------------------------
        // IDimmer.
        // --------------------------------------------------------------------
        public override void setOn()
        {
            onConsole?.Invoke(string.Format("[Light] setOn() ID={0} lastOnArc={1}", ID, lastOnPercent));
            driveTo(isRelay ? 100 : lastOnPercent, TT);
        }
        public override void setOff()
        {
            onConsole?.Invoke("[Light] setOff() ID=" + ID);
            driveTo(0, TT);
        }

        public override void setI()
        {
            onConsole?.Invoke(string.Format("[Light] setI() ID={0} I={1}", ID, I));
            driveTo((int)Math.Round(Math.Max(0d, Math.Min(1d, I)) * 100d), TT);
        }

        // Drive toward one level (percent) with one fade, in ms - 0 = immediate.
        // Relays switch without a fade.
        private void driveTo(int percent, long fadeMs)
        {
            onConsole?.Invoke(string.Format("[Light] driveTo() ID={0} GearAddress={1} percent={2} fadeMs={3}", ID, GearAddress, percent, fadeMs));

            var level = isRelay ? (percent > 0 ? 100 : 0) : percent;
            // Relays pass -1 in place of a fade time.
            driver.setLevel(GearAddress, level, isRelay ? -1 : fadeMs);

            // The command is sent even while unavailable; the local level is applied only while
            // available.
            if (isAvailable) driver.applyLevel(GearAddress, level);

        }
    }
}
