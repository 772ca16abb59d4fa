// Example: does MSCLoader's part for one example mod that embeds BugReporter. It loads the mod, lists its settings,
// then takes the player's actions from standard input, one a frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BugReporter;
using MSCLoader;
using UnityEngine;

namespace Example
{
    public class ExampleMod : Mod
    {
        public override string ID => "ExampleMod";
        public override string Version => "1.0";

        public List<Report> reports = new List<Report>();
        public bool requireDescription;
        BugReporter.BugReporter bugReporter;

        // A Report for each file or folder named; --no-description creates reports without a description.
        public ExampleMod(string[] args)
        {
            requireDescription = !args.Contains("--no-description");
            // Dropped here so the flag never becomes a report.
            foreach (string path in args.Where(a => a != "--no-description"))
            {
                // Any path that is no existing folder counts as a file; "logs/a.log" gives a
                // report named "a".
                reports.Add(new Report(Path.GetFileNameWithoutExtension(path), new[] { Path.GetFullPath(path) }, Directory.Exists(path)));
            }
        }

        public override void ModSettings() => BugReporter.BugReporter.SetupModSettings(this);

        public override void OnLoad() => bugReporter = new BugReporter.BugReporter(this, reports, requireDescription);

        /// <summary>
        /// OnGUI may run before OnLoad has made the reporter.
        /// </summary>
        public override void OnGUI() => bugReporter?.HandleDescriptionGui();
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            Mod mod = new ExampleMod(args);
            mod.ModSettings();
            foreach (Settings setting in Settings.Get(mod))
            {
                Console.WriteLine(setting.ID == null ? setting.Name : $"{setting.ID}: {setting.Name} ({setting.Value})");
            }
            mod.OnLoad();
            Console.WriteLine("Type a setting's ID to click it, y or n to answer; in the description window Cancel, Generate or text.");

            string action;
            while ((action = Console.ReadLine()) != null)
            {
                // A failing frame is printed and the next line is still read.
                try { Frame(mod, action); }
                catch (Exception ex) { Console.WriteLine(ex); }
            }
        }

        // One frame: a setting's ID clicks that button or ticks that checkbox, Cancel or Generate clicks that
        // button of a window, anything else is typed into a text area; then the mod's OnGUI shows the frame.
        public static void Frame(Mod mod, string action)
        {
            Settings setting = Settings.Get(mod).FirstOrDefault(s => s.ID == action);
            if (setting?.DoAction != null) { setting.DoAction(); }
            else if (setting != null)
            {
                // Buttons have DoAction, so this is a checkbox, whose Value must be a bool.
                setting.Value = !(bool)setting.Value;
                Console.WriteLine($"{setting.Name}: {setting.Value}");
            }
            else
            {
                // Input holds for this call only and is cleared even if OnGUI throws, so the call
                // after only shows.
                if (action == "Cancel" || action == "Generate") { GUILayout.clickedButton = action; }
                else { GUILayout.typedText = action + "\n"; }
                try { mod.OnGUI(); }
                finally { GUILayout.clickedButton = GUILayout.typedText = null; }
            }
            // Setting clicks also end with this showing call.
            mod.OnGUI();
        }
    }
}
