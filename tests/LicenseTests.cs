/*
 * Tests the licence helpers from outside. It covers how entry names are built and parsed, and how
 * flag files are written, listed, found and deleted. It also covers what the library assembly
 * reports, the key made from a library name and a MAC address, the home version read from the
 * control system's answer, and the debug switch. Tests that touch files first point the static
 * SOLNOTECFile.Root at a new temporary folder. Tests also share the static onException handler and
 * environment variables, so each resets what it relies on.
 */
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.Device.Zencontrol;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

namespace Tests;

public class LicenseTests
{
    private static readonly System.Reflection.Assembly library = typeof(SOLNOTECZencontrol).Assembly;

    /// <summary>
    /// Assigns the new folder to the static Root and returns it; Root stays set for any test that
    /// runs later in the process.
    /// </summary>
    private static string newRoot() => SOLNOTECFile.Root = Directory.CreateTempSubdirectory("zencontrol-").FullName;

    [Fact]
    public void Entry_names_are_built_normalised_and_parsed_back()
    {
        string name = SOLNOTECLicenseFiles.entryName("ZEN-1", "ab-12", "Site 7!", "v1.2.3", "LIGHTING");
        // The expected name puts the key first in upper case, drops the space and punctuation from
        // the id ("Site 7!" becomes "Site7"), drops the leading v from the version, and joins the
        // parts with ~.
        Assert.Equal("AB-12~ZEN-1~Site7~1.2.3~LIGHTING", name);
        SkuKey sk = SOLNOTECLicenseFiles.parse(name);
        Assert.Equal(("ZEN-1", "AB-12", "Site7", "1.2.3", "LIGHTING", true), (sk.sku, sk.key, sk.id, sk.version, sk.bundle, sk.isEntry));
        // A blank key is expected to become FREE, with the empty version and NOBUNDLE left out; a
        // key such as XYZ becomes NA with no further parts.
        Assert.Equal("FREE~ZEN-1~7", SOLNOTECLicenseFiles.entryName("ZEN-1", " ", "7", "", "NOBUNDLE"));
        Assert.Equal("NA~ZEN-1", SOLNOTECLicenseFiles.entryName("ZEN-1", "XYZ"));
        Assert.Equal("", SOLNOTECLicenseFiles.parse("FREE~ZEN-1").key);
        Assert.True(SOLNOTECLicenseFiles.isFree(SOLNOTECLicenseFiles.parse(SOLNOTECLicenseFiles.freeName("ZEN-1", "7", "1.0"))));
        Assert.False(SOLNOTECLicenseFiles.parse("loose-file").isEntry);
        Assert.Equal("ABCD~SITE", SOLNOTECLicenseFiles.siteName("abcd"));
        Assert.Equal("ABCD~BUNDLE-HOME", SOLNOTECLicenseFiles.bundleName("HOME", "abcd"));
        Assert.Equal("HOME", SOLNOTECLicenseFiles.bundleOfSku(SOLNOTECLicenseFiles.bundleSku("HOME")));
        Assert.Equal("", SOLNOTECLicenseFiles.bundleSku("NOBUNDLE"));
    }

    [Fact]
    public void Marks_are_written_once_listed_found_and_deleted()
    {
        newRoot();
        List<string> faults = new();
        SOLNOTECLicenseFiles.onException = (action, er) => faults.Add(action);
        // Listing a folder that does not exist must report exactly one exception through
        // onException rather than throw.
        SOLNOTECLicenseFiles.list("missing");
        Assert.Single(faults);
        SOLNOTECLicenseFiles.ensureDirs();
        SOLNOTECLicenseFiles.writeFlag("license", "AB-12~ZEN-1");
        // Writing the same flag twice must leave one entry, so the listing gives two SKUs.
        SOLNOTECLicenseFiles.writeFlag("license", "AB-12~ZEN-1");
        SOLNOTECLicenseFiles.writeFlag("license", "free~ZEN-2");
        Assert.Equal(["ZEN-1", "ZEN-2"], SOLNOTECLicenseFiles.list("license").Select(s => s.sku).Order());
        Assert.True(SOLNOTECLicenseFiles.flagExists("license", "AB-12~ZEN-1"));
        Assert.False(SOLNOTECLicenseFiles.flagExists("license/rw", "ZEN-1"));
        SOLNOTECLicenseFiles.writeFlag("license/rw", "S~24-HUB");
        // ZEN-1 is expected to count as present in license/rw once S~24-HUB is written there, so
        // flagExists is more than a match on the file name.
        Assert.True(SOLNOTECLicenseFiles.flagExists("license/rw", "ZEN-1"));
        Assert.False(SOLNOTECLicenseFiles.isDevelopment());
        SOLNOTECLicenseFiles.delete("license", "free~ZEN-2");
        Assert.Single(SOLNOTECLicenseFiles.list("license"));
        SOLNOTECLicenseFiles.clearFolder("license");
        Assert.Empty(SOLNOTECLicenseFiles.list("license"));
        // Still one fault: none of the calls since the missing folder may report one.
        Assert.Single(faults);
        // Clears the static handler so other tests do not add to this list.
        SOLNOTECLicenseFiles.onException = null;
    }

    [Fact]
    public void Driver_facts_and_key_come_from_the_library()
    {
        Assert.Equal("1.0.0", SOLNOTECLicenseFiles.driverVersion(library));
        Assert.True(SOLNOTECLicenseFiles.licenseRequired(library));
        Assert.Null(SOLNOTECLicenseFiles.licenseRequired(typeof(LicenseTests).Assembly));
        // The expected key is the MD5 of the UTF-16 text "ZENCONTROL.DLL+00:11:22:AA:BB:CC" (name
        // and MAC in upper case) as hex, with its first 28 digits cut into seven groups of four
        // joined by -.
        string hex = Convert.ToHexString(MD5.HashData(Encoding.Unicode.GetBytes("ZENCONTROL.DLL+00:11:22:AA:BB:CC")));
        string key = SOLNOTECLicenseKey.getKey("Zencontrol.dll", "00:11:22:aa:bb:cc");
        Assert.Equal(string.Join("-", Enumerable.Range(0, 7).Select(i => hex.Substring(i * 4, 4))), key);
    }

    [Fact]
    public void Home_version_is_read_from_the_control_system_answer()
    {
        // The console stub answers a command with the environment variable of that name, so this
        // sets the answer for the whole process. The test expects the version to come from the
        // "v3.12.7" word.
        Environment.SetEnvironmentVariable("Version", "Control system firmware 1.5 SOLNOTECHome v3.12.7");
        Assert.Equal("3.12.7", SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(3, 12));
        // 2.99 passes because the major number 3 is already higher.
        Assert.True(SOLNOTECHomeVersion.atLeast(2, 99));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 13, true));
    }

    [Fact]
    public void Debug_switch_turns_on_with_its_flag_file_or_alsoOn_and_then_logs()
    {
        newRoot();
        SOLNOTECLicenseFiles.ensureDirs();
        StringWriter console = new();
        TextWriter before = Console.Out;
        Console.SetOut(console);
        try
        {
            SOLNOTECDebugSwitch flagged = new(library, "Zencontrol", false);
            List<bool> changes = new();
            flagged.onChanged = changes.Add;
            flagged.Start();
            // Logged while the switch is off, so "before" must not appear in the output.
            flagged.Log("before");
            SOLNOTECLicenseFiles.writeFlag("dev", "Zencontrol");
            // Waits up to 100 × 50 ms = 5 s for the flag file to be noticed.
            for (int i = 0; i < 100 && changes.Count == 0; i++) Thread.Sleep(50);
            flagged.Log("after");
            flagged.Dispose();
            SOLNOTECLicenseFiles.delete("dev", "Zencontrol");
            using SOLNOTECDebugSwitch caused = new(library, "Other", false) { alsoOn = () => true };
            caused.Start();
            Assert.True(caused.isOn);
            Assert.Equal([true], changes);
            // Expected output: each switch that turns on prints its name, the driver version and
            // "DIAGS on=1", and a logged message is printed after the switch name.
            Assert.Equal(["Zencontrol 1.0.0 DIAGS on=1", "Zencontrol after", "Other 1.0.0 DIAGS on=1"],
                console.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }
        finally { Console.SetOut(before); }
    }
}
