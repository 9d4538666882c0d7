/*
 * Builds, parses and manages license entry names of the form key~sku[~id[~version[~bundle]]], and
 * reads driver metadata from the assembly's embedded Settings.cs resource. entryName, freeName,
 * siteName and bundleName all go through name, which cleans each part with fileId, fileVersion and
 * isBundle; parse splits a name back into a SkuKey, and list applies parse to every file in a
 * folder. Each file or assembly access catches its exceptions, reports them through onException
 * and returns an empty, false or null result instead of throwing. The only shared state is the two
 * callbacks.
 */
using SOLNOTEC.Support;
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
{
    // ======================================================================
    //   License files. The entry name is {KEY}~{SKU}[~ID[~VERSION[~BUNDLE]]];
    //   all file access goes through SOLNOTEC.Support.SOLNOTECFile.
    // ======================================================================
    public static class SOLNOTECLicenseFiles
    {
        // Optional. Wire onException so a bug inside this class goes
        // somewhere.
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;

        // ---------- Directories. ----------
        public static void ensureDirs()
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.ensureDirs()");
            try
            {
                // All three folders share one try, so a failure on one skips the folders after it.
                SOLNOTECFile.EnsureDirectory("license");
                SOLNOTECFile.EnsureDirectory("license/rw");
                SOLNOTEC.Support.SOLNOTECFile.EnsureDirectory("dev");
            }
            catch (Exception err) { onException?.Invoke("[DEV]    SOLNOTECLicenseFiles.ensureDirs()", err); }
        }

        /// <summary>
        /// A listing failure deletes nothing; delete catches its own errors, so one file that
        /// cannot be removed does not stop the rest of the loop.
        /// </summary>
        public static void clearFolder(string folder)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.clearFolder() folder=" + folder);
            try
            {
                foreach (var name in SOLNOTECFile.List(folder, "*"))
                    delete(folder, name);
            }
            catch (Exception err) { onException?.Invoke("SOLNOTECLicenseFiles.clearFolder()", err); }
        }

        // The entry name for one license, with the key normalised by fileKey.
        public static string entryName(string sku, string key, string id = "", string version = "", string bundle = "")
        {
            onConsole?.Invoke($"[DEV]    SOLNOTECLicenseFiles.entryName() sku={sku} id={id} version={version} bundle={bundle}");
            // The key is cleaned here but the SKU is not: a key of " ab-12 " becomes "AB-12", a
            // blank key "FREE", and "ab-1g" becomes "NA".
            return name(fileKey(key), sku, id, version, bundle);
        }

        // Joins key and SKU, then as many of id, version and bundle as are
        // given. The key is used as passed.
        private static string name(string key, string sku, string id, string version, string bundle)
        {
            onConsole?.Invoke($"[DEV]    SOLNOTECLicenseFiles.name() sku={sku} id={id} version={version} bundle={bundle}");
            var k = key;
            var i = fileId(id);
            var v = fileVersion(version);
            // A bundle counts only when it is listed in cBundles; any other value is dropped as if
            // none were given.
            var b = isBundle(bundle) ? bundle : "";
            // Slots are positional, so a later part keeps earlier empty ones in place: key K, SKU
            // S, no id and version "1.2" gives "K~S~~1.2".
            if (b != "") return $"{k}~{sku}~{i}~{v}~{b}";
            if (v != "") return $"{k}~{sku}~{i}~{v}";
            if (i != "") return $"{k}~{sku}~{i}";
            return $"{k}~{sku}";
        }

        // A version as written into an entry name: digits and '.' only, at
        // most 16 characters.
        public static string fileVersion(string version)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.fileVersion()");
            var v = "";
            var s = (version ?? "").Trim();
            for (int c = 0; c < s.Length; c++)
            {
                var ch = s[c];
                // The cap counts kept characters, not scanned ones, and skipped characters are
                // dropped rather than ending the scan: "v1.2-beta3" becomes "1.23".
                if (v.Length == 16) break;
                if (ch == '.' || (ch >= '0' && ch <= '9')) v += ch;
            }
            return v;
        }

        // An id as written into an entry name: letters A-Z, a-z and digits
        // only, at most 32 characters.
        public static string fileId(string id)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.fileId()");
            var v = "";
            var s = (id ?? "").Trim();
            for (int c = 0; c < s.Length; c++)
            {
                var ch = s[c];
                if (v.Length == 32) break;
                // Only ASCII letters and digits pass, so "ab_12 x" becomes "ab12x"; once 32
                // characters are kept the rest is ignored.
                if ((ch >= '0' && ch <= '9')
                    || (ch >= 'A' && ch <= 'Z')
                    || (ch >= 'a' && ch <= 'z')) v += ch;
            }
            return v;
        }

        // A key as written into an entry name: upper-case hex and '-', at
        // most 64 characters; "FREE" when blank, "NA" when invalid.
        public static string fileKey(string key)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.fileKey()");
            // Upper-casing before the check lets lower-case hex pass; the length test comes before
            // the character scan.
            var k = (key ?? "").Trim().ToUpper();
            if (k == "") return "FREE";
            if (k.Length > 64) return "NA";
            foreach (var c in k)
                if (c != '-' && (c < '0' || c > '9') && (c < 'A' || c > 'F')) return "NA";
            return k;
        }

        public static string freeName(string sku, string id = "", string version = "")
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.freeName() sku=" + sku + " id=" + id + " version=" + version);
            // The lower-case "free" key is passed straight to name and skips fileKey, which would
            // upper-case a blank key to "FREE".
            return name("free", sku, id, version, "");
        }

        public static bool isFree(SkuKey sk)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.isFree() sku=" + sk.sku);
            // Parse turns a "FREE" key into "", so only the lower-case "free" written by freeName
            // matches here; the comparison is case-sensitive.
            return sk.isEntry && string.Equals(sk.key, "free", StringComparison.Ordinal);
        }

        public static string siteName(string key)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.siteName()");
            // "SITE" is passed as the SKU, so the result is "{key}~SITE".
            return entryName("SITE", key, "", "", "");
        }

        public static bool isBundle(string bundle)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.isBundle() bundle=" + bundle);
            // Array.IndexOf uses string equality, so the bundle must match a cBundles entry
            // exactly, including case.
            return !string.IsNullOrEmpty(bundle) && Array.IndexOf(SOLNOTECLicensePaths.cBundles, bundle) >= 0;
        }

        // The SKU of a bundle, "" for anything that is not a bundle.
        public static string bundleSku(string bundle)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.bundleSku() bundle=" + bundle);
            // bundleSku and bundleOfSku are inverses: "BUNDLE-" plus a listed bundle maps back to
            // that bundle, and anything else maps to "".
            return isBundle(bundle) ? "BUNDLE-" + bundle : "";
        }

        // The bundle a SKU belongs to, else "".
        public static string bundleOfSku(string sku)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.bundleOfSku() sku=" + sku);
            foreach (var b in SOLNOTECLicensePaths.cBundles)
                if (string.Equals(sku, "BUNDLE-" + b, StringComparison.Ordinal)) return b;
            return "";
        }

        // The entry name for one bundle.
        public static string bundleName(string bundle, string key)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.bundleName() bundle=" + bundle);
            return entryName(bundleSku(bundle), key, "", "", "");
        }

        // ---------- Marks. ----------
        public static void writeFlag(string folder, string name)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.writeFlag() folder=" + folder + " name=" + name);
            // Writing an existing mark again is harmless, because write returns early when the
            // file exists.
            write(folder, name);
        }

        // Writes an empty mark unless one is already there.
        private static void write(string folder, string name)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.write() folder=" + folder + " name=" + name);
            try
            {
                // An existing mark is left untouched, so its content and file are never replaced.
                if (SOLNOTEC.Support.SOLNOTECFile.Exists(folder, name)) return;

                // The mark is empty; only its name carries meaning.
                SOLNOTEC.Support.SOLNOTECFile.WriteAtomic(folder, name, "");
            }
            catch (Exception err) { onException?.Invoke("SOLNOTECLicenseFiles.write()", err); }
        }

        public static void delete(string folder, string name)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.delete() folder=" + folder + " name=" + name);
            // Failures are reported, not thrown, so callers such as clearFolder continue after
            // them.
            try { SOLNOTEC.Support.SOLNOTECFile.Delete(folder, name); }
            catch (Exception err) { onException?.Invoke("SOLNOTECLicenseFiles.delete()", err); }
        }

        // ---------- Entry name -> SkuKey. ----------
        public static SkuKey parse(string name)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.parse() name=" + name);
            // A name without '~' or with more than four of them is not an entry: the whole name
            // becomes the SKU and every other field stays empty.
            var p = (name ?? "").Split('~');
            bool isEntry = p.Length >= 2 && p.Length <= 5;
            SkuKey SkuKey = new SkuKey
            {
                sku = (isEntry ? p[1] : name) ?? "",
                key = (isEntry && p[0] != "FREE") ? p[0] : "",
                id = isEntry && p.Length >= 3 ? p[2] : "",
                version = isEntry && p.Length >= 4 ? p[3] : "",
                bundle = isEntry && p.Length == 5 ? p[4] : "",
                isEntry = isEntry
            };
            return SkuKey;
        }

        // ---------- What the folder holds. ----------
        public static List<SkuKey> list(string folder)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.list() folder=" + folder);
            var licences = new List<SkuKey>();
            try
            {
                // If the listing fails partway, the entries gathered before the failure are still
                // returned.
                foreach (var n in SOLNOTEC.Support.SOLNOTECFile.List(folder, "*"))
                    licences.Add(parse(n));
            }
            catch (Exception err) { onException?.Invoke("SOLNOTECLicenseFiles.list()", err); }
            return licences;
        }

        // The driver version, read from the assembly's embedded settings
        // source; "" when it cannot be found.
        public static string driverVersion(Assembly assembly)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.driverVersion()");
            var a = Regex.Match(assemblyText(assembly), @"SOLNOTECVersion\s+(\d+\.\d+(?:\.\d+)?)");
            if (!a.Success) return "";
            return a.Groups[1].Value;
        }

        // Whether the driver requires a license, read from the assembly's
        // embedded settings source; null when it cannot be found.
        public static bool? licenseRequired(Assembly assembly)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.licenseRequired()");
            // The first DefaultValue attribute marked UIInteraction.Hidden anywhere in the text
            // decides the result; case is ignored, so "true" and "TRUE" also match.
            var a = Regex.Match(assemblyText(assembly), @"DefaultValue\(""(True|False)"", UIInteraction.Hidden\)", RegexOptions.IgnoreCase);
            if (!a.Success) return null;
            return string.Equals(a.Groups[1].Value, "False", StringComparison.OrdinalIgnoreCase);
        }

        private static string assemblyText(Assembly b)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.assemblyText()");
            try
            {
                // The resource is found by suffix, so a namespace prefix on the manifest name does
                // not matter; only the first match is read.
                var n = b.GetName().Name + ".Settings.cs";
                foreach (var r in b.GetManifestResourceNames())
                {
                    if (r.EndsWith(n, StringComparison.OrdinalIgnoreCase))
                    {
                        // The whole resource is read into memory; both the stream and the reader
                        // are closed on return.
                        using (var s = b.GetManifestResourceStream(r))
                        using (var reader = new StreamReader(s)) return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception err) { onException?.Invoke("[DEV]    SOLNOTECLicenseFiles.assemblyText()", err); }
            // With no matching resource the text is "", so driverVersion returns "" and
            // licenseRequired returns null.
            return "";
        }

        // The developer marker file.
        public static bool isDevelopment()
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.isDevelopment()");
            // Only the existence of the marker matters, not its content; an error reads as not in
            // development.
            try { return SOLNOTEC.Support.SOLNOTECFile.Exists("license/dev", "developer"); }
            catch (Exception err) { onException?.Invoke("[DEV]    SOLNOTECLicenseFiles.isDevelopment()", err); }
            return false;
        }

        // ---------- A flag mark for the SKU, or the shared one. ----------
        public static bool flagExists(string folder, string sku)
        {
            onConsole?.Invoke("[DEV]    SOLNOTECLicenseFiles.flagExists() folder=" + folder + " sku=" + sku);
            try
            {
                // The SKU's own mark is checked first, then the shared "S~24-HUB" mark in the same
                // folder; either one is enough.
                if (SOLNOTEC.Support.SOLNOTECFile.Exists(folder, sku)) return true;
                if (SOLNOTEC.Support.SOLNOTECFile.Exists(folder, "S~24-HUB")) return true;
            }
            catch (Exception err) { onException?.Invoke("SOLNOTECLicenseFiles.flagExists()", err); }
            return false;
        }
    }
}
