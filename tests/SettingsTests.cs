/*
 * Tests of src/Settings.cs under Mono. Before the first use of Settings, the settings folder
 * (XDG_CONFIG_HOME) and HKLM (MONO_REGISTRY_PATH) point at a fresh temporary folder; the HKCU
 * policy key and Run values written here are removed after each test.
 * All tests sit in one class, so xunit runs them one after another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Fenlator
{
    public sealed class SettingsTests : IDisposable
    {
        /// <summary>
        /// The per-user Run key where startup entries live; Dispose clears the three names below
        /// from it so no test leaves a startup entry behind.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        /// <summary>
        /// A fresh GUID per test run keeps earlier runs' files and machine-hive data out of sight;
        /// being static, one Root serves every test instance.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "settings-tests-" + Guid.NewGuid().ToString("N"));
        private static readonly string Roaming = Path.Combine(Root, "config");
        /// <summary>
        /// The current name first, then the two older names that the migration and startup tests
        /// write; setup and Dispose clear all three.
        /// </summary>
        private static readonly string[] Names = { "Kindtyper", "Correctamundo", "Fenlator" };

        /// <summary>
        /// Runs once before the first instance is built, so both variables are set before any test
        /// here touches Settings or Registry.LocalMachine.
        /// </summary>
        static SettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Roaming);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "machine"));
        }

        /// <summary>
        /// xunit builds a new instance for each test, so this is per-test setup.
        /// </summary>
        public SettingsTests()
        {
            // Guards the deletes below: if the config variable were not honoured, Folder would
            // point at a real user folder and the test stops here instead.
            Assert.Equal(Path.Combine(Roaming, "Kindtyper"), Settings.Folder);
            foreach (string name in Names)
                if (Directory.Exists(Path.Combine(Roaming, name))) Directory.Delete(Path.Combine(Roaming, name), true);
            // The machine hive is cleared only here, not in Dispose, so HKLM values a test writes
            // stay until the next test starts; false means a missing key is no error.
            Registry.LocalMachine.DeleteSubKeyTree(Settings.PolicyKey, false);
            // Also clears per-user state left by a run that stopped before its Dispose.
            Dispose();
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(Settings.PolicyKey, false);
            // OpenSubKey returns null when the Run key does not exist; it is opened writable
            // because DeleteValue needs that.
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey, true))
                if (run != null) foreach (string name in Names) run.DeleteValue(name, false);
        }

        /// <summary>
        /// Same call order as the example program, so each test sees the settings the app would
        /// read.
        /// </summary>
        private static Settings Loaded()
        {
            var s = new Settings();
            s.Load();
            s.LoadPolicy();
            return s;
        }

        private static string InFolder(string name) => Path.Combine(Settings.Folder, name);

        private static void WriteFile(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        /// <summary>
        /// DWord is the default because most policies here are 0/1 switches; CreateSubKey also
        /// opens the key if it already exists.
        /// </summary>
        private static void Policy(RegistryKey hive, string name, object value, RegistryValueKind kind = RegistryValueKind.DWord)
        {
            using (var k = hive.CreateSubKey(Settings.PolicyKey)) k.SetValue(name, value, kind);
        }

        // ---- one test for each use of Settings ----

        [Fact]
        public void Load_FreshStartIsFirstRunWithDefaults_ThenReadsTheBlob()
        {
            var s = Loaded();
            Assert.True(s.IsFirstRun);
            Assert.Contains("msedge.exe", s.List("excludedApps"));
            // Writes Data directly and saves, so the second load can only pass by reading the
            // saved file, which also makes it not a first run.
            s.Data["kindMode"] = true;
            s.Save();

            var again = Loaded();
            Assert.False(again.IsFirstRun);
            Assert.True(again.Bool("kindMode", false));
        }

        [Fact]
        public void Save_WritesDpapiBlobThroughTempFile_AndReplacesIt()
        {
            var s = Loaded();
            s.Data["language"] = "en-US";
            // Saving twice makes the second save replace an existing file, which is the case the
            // temp-file check covers.
            s.Save();
            s.Data["language"] = "en-GB";
            s.Save();

            byte[] blob = File.ReadAllBytes(InFolder("settings.dat"));
            Assert.DoesNotContain("en-GB", Encoding.UTF8.GetString(blob));
            // Must use the same entropy string and CurrentUser scope as Settings; if either
            // changes there, Unprotect throws here.
            string json = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                blob, Encoding.UTF8.GetBytes("Kindtyper settings v1"), DataProtectionScope.CurrentUser));
            Assert.Equal("en-GB", Settings.ParseObject(json)["language"]);
            Assert.False(File.Exists(InFolder("settings.dat.tmp")));
        }

        [Fact]
        public void Merge_AppliesAndSaves()
        {
            // No Save call: a fresh load seeing the value shows Merge stores it itself.
            Loaded().Merge(new Dictionary<string, object> { ["formalWriting"] = true });
            Assert.True(Loaded().Bool("formalWriting", false));
        }

        [Fact]
        public void LoadPolicy_HkcuDwordForcesAndLocks()
        {
            Policy(Registry.CurrentUser, "Enabled", 0);
            var s = Loaded();
            Assert.False(s.Bool("enabled"));
            Assert.Contains("enabled", s.Locked);
            // The policy overrides the effective value only; Data keeps its default of true.
            Assert.Equal(true, s.Data["enabled"]);
        }

        [Fact]
        public void EffectiveValues_CombinePolicyDataAndFallback()
        {
            Policy(Registry.CurrentUser, "ExtraWords", new[] { "foo", "Bar" }, RegistryValueKind.MultiString);
            Policy(Registry.CurrentUser, "Language", "en-US", RegistryValueKind.String);
            var s = Loaded();
            s.Data["personalDict"] = new object[] { "Foo" };
            s.Data["language"] = "en-GB";
            s.Data["checkStyle"] = "yes";

            // "foo" from policy is dropped as a case-insensitive duplicate of the personal "Foo",
            // and policy words come after personal ones.
            Assert.Equal(new[] { "Foo", "Bar" }, s.List("personalDict"));
            // Counts both policy words even though one duplicated a personal word.
            Assert.Equal(2, s.PolicyWordCount);
            Assert.Equal("en-US", s.Str("language"));
            // "yes" is a string, not a bool, so the fallback is returned.
            Assert.False(s.Bool("checkStyle", false));
            Assert.False(s.Bool("missing", false));
        }

        [Fact]
        public void ForPages_PutsPolicyOnTopWithoutChangingData()
        {
            Policy(Registry.CurrentUser, "KindMode", 1);
            // A single REG_SZ word gives a count of 1; ExtraWords is not listed in __locked.
            Policy(Registry.CurrentUser, "ExtraWords", "one", RegistryValueKind.String);
            var s = Loaded();
            var pages = s.ForPages();

            Assert.Equal(true, pages["kindMode"]);
            Assert.Equal(new[] { "kindMode" }, pages["__locked"]);
            Assert.Equal(1, pages["__policyWords"]);
            Assert.Equal(false, s.Data["kindMode"]);
            Assert.False(s.Data.ContainsKey("__locked"));
        }

        [Fact]
        public void JsonHelpers_RoundTrip()
        {
            var s = Loaded();
            Assert.Equal(s.Data["excludedApps"], Settings.ParseObject(s.ToJson())["excludedApps"]);
            const string json = "{\"a\":[1,\"b\"],\"c\":{\"d\":true}}";
            // The exact match shows compact output with no spaces and key order kept.
            Assert.Equal(json, Settings.Serialize(Settings.ParseObject(json)));
        }

        [Fact]
        public void Replacements_TrimsKeysIgnoresCaseAndSkipsMalformed()
        {
            var s = Loaded();
            s.Data["customReplacements"] = Settings.ParseObject(
                "{\"r\":[{\"from\":\" Teh \",\"to\":\"the\"},{\"from\":\"adn\"},\"junk\",{\"from\":\"x\",\"to\":5},{\"from\":\"\",\"to\":\"y\"}]}")["r"];
            var map = s.Replacements();
            Assert.Single(map);
            // Stored as "Teh" after trimming, but found with "TEH", so lookup ignores case.
            Assert.Equal("the", map["TEH"]);
        }

        [Fact]
        public void ApplyStartup_SetsRunValue_RemovesItAndRetiredNames()
        {
            using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("Fenlator", "old");
                run.SetValue("Correctamundo", "older");
            }
            Settings.ApplyStartup(true);
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                // The value is the quoted executable path plus --background, stored under the
                // current name.
                Assert.Equal("\"" + Application.ExecutablePath + "\" --background", run.GetValue("Kindtyper"));
                Assert.Null(run.GetValue("Fenlator"));
                Assert.Null(run.GetValue("Correctamundo"));
            }
            Settings.ApplyStartup(false);
            using (var run = Registry.CurrentUser.OpenSubKey(RunKey))
                Assert.Null(run.GetValue("Kindtyper"));
        }

        // ---- the load, merge and policy rules ----

        [Fact]
        public void Load_UnreadableBlobKeepsDefaultsAndIsNotFirstRun()
        {
            // The file exists but cannot be unprotected, so the run is not a first run yet the
            // defaults stay.
            WriteFile(InFolder("settings.dat"), "not a protected blob");
            var s = Loaded();
            Assert.False(s.IsFirstRun);
            Assert.Contains("msedge.exe", s.List("excludedApps"));
        }

        [Fact]
        public void Load_PlainJsonBesideIsResavedAsBlobAndDeleted_LogsGo()
        {
            WriteFile(InFolder("settings.json"), "{\"kindMode\":true}");
            WriteFile(InFolder("debug.log"), "x");
            var s = Loaded();
            Assert.True(s.Bool("kindMode", false));
            Assert.False(s.IsFirstRun);
            // The plain file was in the current folder, so this is a resave, not a migration.
            Assert.False(s.Migrated);
            Assert.False(File.Exists(InFolder("settings.json")));
            Assert.False(File.Exists(InFolder("debug.log")));
            // A second load without the JSON file proves it was saved as a blob.
            Assert.True(Loaded().Bool("kindMode", false));
        }

        [Fact]
        public void Load_OldFolderMigrates_FirstNameTriedWins_OldFoldersDeleted()
        {
            WriteFile(Path.Combine(Roaming, "Correctamundo", "settings.json"), "{\"marker\":\"C\"}");
            WriteFile(Path.Combine(Roaming, "Fenlator", "settings.json"), "{\"marker\":\"F\"}");
            var s = Loaded();
            Assert.True(s.Migrated);
            // With both old folders present, the Correctamundo one wins.
            Assert.Equal("Correctamundo", s.MigratedFrom);
            Assert.Equal("C", s.Str("marker"));
            Assert.False(Directory.Exists(Path.Combine(Roaming, "Correctamundo")));
            Assert.False(Directory.Exists(Path.Combine(Roaming, "Fenlator")));
            // The reload after both folders are gone shows the migrated data was saved into the
            // new folder.
            Assert.Equal("C", Loaded().Str("marker"));
        }

        [Fact]
        public void Merge_SkipsLockedKeyButAppliesTheRest()
        {
            Policy(Registry.CurrentUser, "Autocorrect", 1);
            Loaded().Merge(new Dictionary<string, object> { ["autocorrect"] = false, ["checkStyle"] = false });
            // Load alone, without LoadPolicy, shows what was saved rather than the policy overlay,
            // so true means the merged false for the locked key was not stored.
            var saved = new Settings();
            saved.Load();
            Assert.Equal(true, saved.Data["autocorrect"]);
            Assert.Equal(false, saved.Data["checkStyle"]);
        }

        [Fact]
        public void LoadPolicy_HklmWinsOverHkcu_OtherLanguageIgnoredAndNotLocked()
        {
            Policy(Registry.CurrentUser, "KindMode", 0);
            Policy(Registry.LocalMachine, "KindMode", 1);
            Policy(Registry.LocalMachine, "Language", "fr-FR", RegistryValueKind.String);
            var s = Loaded();
            Assert.True(s.Bool("kindMode", false));
            Assert.DoesNotContain("language", s.Locked);
            // The rejected language leaves the effective value equal to the stored one.
            Assert.Equal(s.Data["language"], s.Str("language"));
        }

        [Fact]
        public void LoadPolicy_RegSzListSplits_RepeatedCallReflectsRemoval()
        {
            // Items split on both semicolon and comma, with spaces trimmed; the subset check
            // allows default entries alongside them.
            Policy(Registry.LocalMachine, "ExcludedApps", "a.exe; b.exe,c.exe", RegistryValueKind.String);
            Policy(Registry.CurrentUser, "CheckStyle", 0);
            var s = Loaded();
            Assert.Subset(new HashSet<string>(s.List("excludedApps")), new HashSet<string> { "a.exe", "b.exe", "c.exe" });
            Assert.Contains("checkStyle", s.Locked);

            // These deletes throw if a key is missing; both exist here.
            Registry.LocalMachine.DeleteSubKeyTree(Settings.PolicyKey);
            Registry.CurrentUser.DeleteSubKeyTree(Settings.PolicyKey);
            // A second LoadPolicy must drop earlier locks and forced values, not just add to them.
            s.LoadPolicy();
            Assert.Empty(s.Locked);
            Assert.DoesNotContain("a.exe", s.List("excludedApps"));
            Assert.True(s.Bool("checkStyle"));
        }
    }
}
