/*
 * Does the caller's part for src/Settings.cs and no more: loads the settings and the policy,
 * merges an optional JSON object given as the first argument (as a settings page saves changes),
 * applies the start-with-Windows choice, and prints what the rest of the program would read.
 */
using System;

namespace Fenlator
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var settings = new Settings();
            settings.Load();
            settings.LoadPolicy();
            Console.WriteLine("First run: " + settings.IsFirstRun + " (" + Settings.Folder + ")");
            if (settings.Migrated) Console.WriteLine("Migrated from: " + settings.MigratedFrom);

            if (args.Length > 0) settings.Merge(Settings.ParseObject(args[0]));
            Settings.ApplyStartup(settings.Bool("startWithWindows"));

            Console.WriteLine(Settings.Serialize(settings.ForPages()));
            foreach (var kv in settings.Replacements()) Console.WriteLine(kv.Key + " -> " + kv.Value);
            Console.WriteLine("Language: " + settings.Str("language"));
            Console.WriteLine("Excluded apps: " + string.Join(", ", settings.List("excludedApps")));
            Console.WriteLine("Personal words: " + string.Join(", ", settings.List("personalDict")));
            Console.WriteLine("Policy words: " + settings.PolicyWordCount);
        }
    }
}
