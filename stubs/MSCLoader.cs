// Stand-in for MSCLoader, the loader that runs My Summer Car mods: a mod's settings, messages and console,
// written to and read from the console.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MSCLoader
{
    public abstract class Mod
    {
        public abstract string ID { get; }
        public abstract string Version { get; }

        public virtual void ModSettings() { }
        public virtual void OnLoad() { }
        public virtual void OnGUI() { }
    }

    public class Settings
    {
        static readonly Dictionary<Mod, List<Settings>> modSettings = new Dictionary<Mod, List<Settings>>();

        public string ID;
        public string Name;
        public object Value;
        public Action DoAction;

        public Settings(string id, string name, object value)
        {
            ID = id;
            Name = name;
            Value = value;
        }

        public Settings(string id, string name, Action doAction)
        {
            ID = id;
            Name = name;
            DoAction = doAction;
        }

        // Each mod's settings, in the order they were added.
        public static List<Settings> Get(Mod mod)
        {
            if (!modSettings.ContainsKey(mod)) { modSettings[mod] = new List<Settings>(); }
            return modSettings[mod];
        }

        /// <summary>
        /// The colors are ignored here; MSCLoader draws the header with them.
        /// </summary>
        public static void AddHeader(Mod mod, string text, Color backgroundColor, Color textColor) => AddText(mod, text);

        public static void AddText(Mod mod, string text) => Get(mod).Add(new Settings(null, text, (object)null));

        public static void AddCheckBox(Mod mod, Settings setting) => Get(mod).Add(setting);

        public static void AddButton(Mod mod, Settings setting, string description)
        {
            setting.Value = description;
            Get(mod).Add(setting);
        }
    }

    public static class ModUI
    {
        public static void ShowMessage(string message) => Console.WriteLine("[Message] " + message);

        // Shows the message and reads the player's answer, y or n, from standard input.
        public static void ShowYesNoMessage(string message, string title, Action ifYes)
        {
            Console.WriteLine("[" + title + "] " + message + "(y/n)");
            if (Console.ReadLine()?.Trim() == "y") { ifYes(); }
        }
    }

    public static class ModConsole
    {
        public static void Warning(string text) => Console.WriteLine("[Warning] " + text);
    }
}
