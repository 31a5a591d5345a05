/*
 * Keeps a flat key-to-value settings map that starts from built-in defaults and is overlaid by
 * whatever Load finds: the DPAPI-protected blob, a plain settings.json beside it, or a
 * settings.json in an older roaming folder. Plain-text settings are re-saved as the protected blob
 * at once, and then the plain file and old folders are deleted. LoadPolicy separately reads
 * registry policy into overrides, locked keys and extra list items. Bool, Str, List and ForPages
 * combine those with the user's Data, and Merge skips locked keys before saving. ApplyStartup
 * edits the Run key without touching instance state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace Fenlator
{
    /// <summary>
    /// Settings persisted as a DPAPI-protected blob under the current user's
    /// roaming AppData. Protected with the CurrentUser scope so no other user
    /// account on the machine can read them, and no admin rights are
    /// ever required.
    /// </summary>
    internal sealed class Settings
    {
        /// <summary>
        /// Raises the serializer's length limit to 16 MiB (16 * 1024 * 1024 = 16,777,216
        /// characters); Serialize and Deserialize throw on text beyond it.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// Passed to both Protect and Unprotect; a blob only unprotects for the same user account
        /// with these same bytes.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Kindtyper settings v1");

        /// <summary>App names shipped on the exclusion list out of the box.</summary>
        public static readonly string[] DefaultExcludedApps =
        {
            "msedge.exe", "code.exe", "devenv.exe", "rider64.exe", "idea64.exe", "pycharm64.exe",
            "sublime_text.exe", "windowsterminal.exe", "cmd.exe", "powershell.exe", "pwsh.exe",
            "conhost.exe", "putty.exe", "mstsc.exe", "keepass.exe", "keepassxc.exe",
            "1password.exe", "bitwarden.exe"
        };

        /// <summary>
        /// The same subkey path is opened under both HKCU and HKLM by LoadPolicy.
        /// </summary>
        public const string PolicyKey = @"SOFTWARE\Policies\Kindtyper";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        // Admin-policy registry value name → settings key.
        private static readonly (string Value, string Key)[] PolicyBools =
        {
            ("Enabled", "enabled"), ("Autocorrect", "autocorrect"),
            ("CapitaliseSentences", "capitaliseSentences"), ("CheckStyle", "checkStyle"),
            ("FormalWriting", "formalWriting"), ("KindMode", "kindMode"),
            ("KindSpacing", "kindSpacing")
        };

        /// <summary>
        /// Recomputed on every access; the blob, the plain legacy file and any *.log files are all
        /// looked for here.
        /// </summary>
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Kindtyper");
        private static string FilePath => Path.Combine(Folder, "settings.dat");
        private static string LegacyPath => Path.Combine(Folder, "settings.json");

        /// <summary>Every setting the engine reads, with its day-one default.</summary>
        public Dictionary<string, object> Data { get; private set; } = new Dictionary<string, object>();

        /// <summary>Settings an administrator has forced via policy. Read-only.</summary>
        private readonly Dictionary<string, object> _policy = new Dictionary<string, object>();

        /// <summary>Word and app lists pushed via policy, keyed by their settings key.</summary>
        private readonly Dictionary<string, List<string>> _policyLists = new Dictionary<string, List<string>>();

        /// <summary>Keys locked by policy.</summary>
        public HashSet<string> Locked { get; } = new HashSet<string>();

        /// <summary>
        /// Set only by Load, and only when nothing was read and no protected blob exists.
        /// </summary>
        public bool IsFirstRun { get; private set; }

        /// <summary>True when this run picked up settings from a renamed install.</summary>
        public bool Migrated { get; private set; }
        /// <summary>
        /// Name of the old roaming folder the settings came from; stays null unless Migrated is
        /// set.
        /// </summary>
        public string MigratedFrom { get; private set; }

        /// <summary>
        /// Throws when the blob was written by another account or with other entropy, or is
        /// damaged; Load catches this and keeps the defaults.
        /// </summary>
        private static string Unprotect(byte[] data)
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                data, Entropy, DataProtectionScope.CurrentUser));
        }

        private static byte[] Protect(string json)
        {
            return ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Language example: a UI culture of "en-US" gives "en-US", and any other, such as "fr-FR"
        /// or "en-AU", gives "en-GB". Lists are object arrays; List and Replacements accept any
        /// non-string IEnumerable, so collections read back from JSON work as well.
        /// </summary>
        private Dictionary<string, object> Defaults()
        {
            return new Dictionary<string, object>
            {
                ["enabled"] = true,
                ["autocorrect"] = true,
                ["capitaliseSentences"] = true,
                ["language"] = System.Globalization.CultureInfo.CurrentUICulture.Name.Equals("en-US", StringComparison.OrdinalIgnoreCase)
                    ? "en-US" : "en-GB",
                ["checkStyle"] = true,
                ["formalWriting"] = false,
                ["kindMode"] = false,
                ["kindSpacing"] = true,
                ["disableNativeSpellcheck"] = true,
                ["personalDict"] = new object[0],
                ["autocorrectSkip"] = new object[0],
                ["customReplacements"] = new object[0],
                ["excludedApps"] = DefaultExcludedApps.Cast<object>().ToArray(),
                ["startWithWindows"] = true
            };
        }

        public void Load()
        {
            // Defaults go in first, so keys missing from the saved file keep their defaults and
            // unknown saved keys are kept as they are.
            Data = Defaults();
            try
            {
                // One-time path: a settings file from the pre-rename install
                // (Fenlator, or the earliest Correctamundo builds) is still
                // readable and simply carries forward.
                string json = null;
                bool legacy = false;
                string roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                string[] oldFolders = { "Correctamundo", "Fenlator" };
                // Sources are tried in order: the blob, then the plain file in the same folder,
                // then the old folders; only the first one found is read.
                if (File.Exists(FilePath))
                {
                    // An unreadable blob leaves json null. Because the file exists, IsFirstRun
                    // stays false and the defaults apply silently.
                    try { json = Unprotect(File.ReadAllBytes(FilePath)); }
                    catch { json = null; }
                }
                else if (File.Exists(LegacyPath))
                {
                    json = File.ReadAllText(LegacyPath);
                    legacy = true;
                }
                else
                {
                    // The loop stops at the first old folder found, so "Correctamundo" is checked
                    // before "Fenlator".
                    foreach (string oldFolder in oldFolders)
                    {
                        string oldFile = Path.Combine(roaming, oldFolder, "settings.json");
                        if (!File.Exists(oldFile)) continue;
                        json = File.ReadAllText(oldFile);
                        legacy = true;
                        Migrated = true;
                        MigratedFrom = oldFolder;
                        break;
                    }
                }

                if (json != null)
                {
                    // A shallow overlay: a saved value replaces its default whole, so a saved
                    // excludedApps list replaces the default apps rather than adding to them.
                    var saved = Json.Deserialize<Dictionary<string, object>>(json);
                    if (saved != null)
                        foreach (var kv in saved)
                            Data[kv.Key] = kv.Value;
                }
                else if (!File.Exists(FilePath))
                {
                    IsFirstRun = true;
                }
                // Writes the plain-text settings back as the blob right away, so the cleanup below
                // finds FilePath present.
                if (legacy) Save();

                // The new blob is live, so the leftovers are removed: the
                // plain settings file and the pre-rename folders.
                if (File.Exists(FilePath))
                {
                    // The cleanup is guarded by the blob's existence, so plain settings are only
                    // deleted once a protected copy is on disk; each failure is ignored on its
                    // own.
                    try { if (File.Exists(LegacyPath)) File.Delete(LegacyPath); } catch { }
                    foreach (string oldFolder in oldFolders)
                    {
                        string oldDir = Path.Combine(roaming, oldFolder);
                        // Deletes the whole old folder recursively, not just its settings file.
                        try { if (Directory.Exists(oldDir)) Directory.Delete(oldDir, true); } catch { }
                    }
                }

                // Every load removes *.log files from the settings folder.
                if (Directory.Exists(Folder))
                    foreach (string file in Directory.GetFiles(Folder, "*.log"))
                        try { File.Delete(file); } catch { }
            }
            catch { /* settings are non-critical; defaults stand */ }
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            // Writing to a temp file and then swapping it in means an interrupted write leaves the
            // previous settings.dat intact. File.Replace needs an existing destination, so the
            // first save uses Move instead.
            string tmp = FilePath + ".tmp";
            File.WriteAllBytes(tmp, Protect(Json.Serialize(Data)));
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }

        public void Merge(Dictionary<string, object> changes)
        {
            foreach (var kv in changes)
            {
                // The rest of the batch still applies, and Save runs even when every key was
                // skipped.
                if (Locked.Contains(kv.Key)) continue; // policy wins silently
                Data[kv.Key] = kv.Value;
            }
            Save();
        }

        /// <summary>Reads HKCU and HKLM policy on top of everything.</summary>
        public void LoadPolicy()
        {
            // Clearing first lets a repeated call reflect the current registry, so a removed
            // policy unlocks its key.
            _policy.Clear();
            _policyLists.Clear();
            Locked.Clear();
            // HKCU is read before HKLM, so a boolean or language set in both ends with HKLM's
            // value; list items from both hives are appended.
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var k = hive.OpenSubKey(PolicyKey))
                    {
                        if (k == null) continue;
                        foreach (var (value, key) in PolicyBools)
                            if (k.GetValue(value) is int i) { _policy[key] = i != 0; Locked.Add(key); }
                        // Any other language string is ignored and does not lock the key.
                        if (k.GetValue("Language") is string lang && (lang == "en-GB" || lang == "en-US"))
                        { _policy["language"] = lang; Locked.Add("language"); }
                        // The two policy lists merge into their ordinary keys, so the engine and the
                        // settings pages see one list each.
                        foreach (var (value, key) in new[] { ("ExtraWords", "personalDict"), ("ExcludedApps", "excludedApps") })
                        {
                            var raw = k.GetValue(value);
                            // REG_MULTI_SZ arrives as string[]; REG_SZ is split on ';' or ','. For
                            // example, "a.exe; b.exe" yields "a.exe" and "b.exe" after trimming.
                            var items = raw as string[] ?? (raw as string)?.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries);
                            if (items == null) continue;
                            if (!_policyLists.TryGetValue(key, out var list)) _policyLists[key] = list = new List<string>();
                            list.AddRange(items.Select(x => x.Trim()).Where(x => x.Length > 0));
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>How many words the administrator pushed via the extra-words list.</summary>
        public int PolicyWordCount => _policyLists.TryGetValue("personalDict", out var l) ? l.Count : 0;

        /// <summary>
        /// The policy value wins, then the user's Data, otherwise null; policy lists are not
        /// consulted here.
        /// </summary>
        private object Get(string key) => _policy.TryGetValue(key, out var v) ? v : (Data.TryGetValue(key, out var w) ? w : null);

        /// <summary>Everything UI pages need to render: current values plus which keys are locked.</summary>
        public Dictionary<string, object> ForPages()
        {
            // Copies Data so the extra keys never reach the saved file. Policy list items are not
            // merged in; pages get only their count via "__policyWords".
            var effective = new Dictionary<string, object>(Data);
            foreach (var kv in _policy) effective[kv.Key] = kv.Value;
            effective["__locked"] = Locked.ToArray();
            effective["__policyWords"] = PolicyWordCount;
            return effective;
        }

        public string ToJson() { return Json.Serialize(Data); }
        public static string Serialize(object o) { return Json.Serialize(o); }
        public static Dictionary<string, object> ParseObject(string json) { return Json.Deserialize<Dictionary<string, object>>(json); }

        /// <summary>
        /// A missing or non-bool value yields fallback, which is true unless given.
        /// </summary>
        public bool Bool(string key, bool fallback = true) => Get(key) is bool b ? b : fallback;
        /// <summary>
        /// A missing or non-string value yields an empty string.
        /// </summary>
        public string Str(string key) => Get(key) as string ?? "";
        public List<string> List(string key)
        {
            // Strings are excluded because a string is itself an IEnumerable of chars. Items are
            // converted with ToString, and null or empty ones are dropped.
            var own = Data.TryGetValue(key, out var v) && v is IEnumerable e && !(v is string)
                ? e.Cast<object>().Select(x => x?.ToString() ?? "").Where(x => x.Length > 0).ToList()
                : new List<string>();
            // Policy items are added only when not already present, ignoring case. For example,
            // own ["Foo"] plus policy ["foo", "Bar"] gives ["Foo", "Bar"].
            if (_policyLists.TryGetValue(key, out var extra)) own.AddRange(extra.Where(x => !own.Contains(x, StringComparer.OrdinalIgnoreCase)));
            return own;
        }

        public Dictionary<string, string> Replacements()
        {
            // Keys ignore case, so "Teh" and "teh" collide and the later entry wins.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each entry must be an object with string "from" and "to"; other entries are skipped.
            // For example, {from:" teh ", to:"the"} maps "teh" to "the".
            if (Data.TryGetValue("customReplacements", out var v) && v is IEnumerable e)
                foreach (var item in e)
                    if (item is IDictionary<string, object> d &&
                        d.TryGetValue("from", out var f) && d.TryGetValue("to", out var t) &&
                        f is string fs && t is string ts && fs.Length > 0)
                        dict[fs.Trim()] = ts;
            return dict;
        }

        // ---- HKCU Run-key autostart (no elevation needed) ----
        private const string RunValue = "Kindtyper";

        public static void ApplyStartup(bool on)
        {
            // Opens the key writable, creating it when absent.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true) ?? Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Clean up the two pre-rename names.
                foreach (string retired in new[] { "Fenlator", "Correctamundo" })
                    if (run.GetValue(retired) != null) run.DeleteValue(retired);
                // The path is quoted so spaces in it survive the command line, and "--background"
                // is passed as an argument.
                if (on) run.SetValue(RunValue, "\"" + Application.ExecutablePath + "\" --background");
                else if (run.GetValue(RunValue) != null) run.DeleteValue(RunValue);
            }
        }
    }
}
