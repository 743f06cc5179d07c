// Stand-in for MelonLoader, the mod loader that hosts the mod and cannot be had here: the mod base
// class and its attributes, preferences kept in UserData/MelonPreferences.cfg, the log (written to
// the console) and the UserData folder under the working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using HarmonyLib;
using MelonLoader.Utils;

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// The folder sits under the working directory, whereas MelonLoader puts UserData under the
        /// game's own folder.
        /// </summary>
        public static string UserDataDirectory { get { return Path.Combine(Directory.GetCurrentDirectory(), "UserData"); } }
    }
}

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public class MelonGameAttribute : Attribute
    {
        /// <summary>
        /// Both arguments are dropped and nothing checks them, whereas MelonLoader loads a mod only
        /// in the game it names.
        /// </summary>
        public MelonGameAttribute(string developer, string name) { }
    }

    public class MelonMod
    {
        public Harmony HarmonyInstance { get; internal set; }
        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnApplicationQuit() { }
    }

    public static class MelonLogger
    {
        public static readonly List<string> Lines = new List<string>();

        /// <summary>
        /// Lines are kept in memory and printed bare, whereas MelonLoader's logger also stamps the
        /// time and the mod's name and writes a log file.
        /// </summary>
        private static void Write(string line)
        {
            Lines.Add(line);
            Console.WriteLine(line);
        }

        public static void Msg(string text) { Write(text); }
        public static void Warning(string text) { Write("[WARNING] " + text); }
        public static void Error(string text) { Write("[ERROR] " + text); }
    }

    public interface IPreferenceEntry
    {
        string Identifier { get; }
        string Text { get; }
    }

    public class MelonPreferences_Entry<T> : IPreferenceEntry
    {
        public string Identifier { get; internal set; }
        public T Value { get; set; }
        public string Text { get { return Convert.ToString(Value, CultureInfo.InvariantCulture); } }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<IPreferenceEntry> Entries = new List<IPreferenceEntry>();
        public string Identifier { get; internal set; }

        // A value saved before is read back; one that does not parse keeps the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            var entry = new MelonPreferences_Entry<T> { Identifier = identifier, Value = default_value };
            if (MelonPreferences.Saved().TryGetValue(Identifier + "." + identifier, out string text))
            {
                try { entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture); } catch (Exception) { }
            }
            Entries.Add(entry);
            return entry;
        }
    }

    // Kept as plain "[Category]" and "Key = value" lines.
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();
        private static string FilePath { get { return Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg"); } }

        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            var cat = _categories.FirstOrDefault(c => c.Identifier == identifier);
            if (cat == null) _categories.Add(cat = new MelonPreferences_Category { Identifier = identifier });
            return cat;
        }

        internal static Dictionary<string, string> Saved()
        {
            var saved = new Dictionary<string, string>();
            if (!File.Exists(FilePath)) return saved;
            string section = "";
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (eq > 0) saved[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            return saved;
        }

        public static void Save()
        {
            Directory.CreateDirectory(MelonEnvironment.UserDataDirectory);
            var lines = new List<string>();
            foreach (var cat in _categories)
            {
                lines.Add("[" + cat.Identifier + "]");
                // Values go out bare through the invariant culture, so a string is unquoted,
                // whereas MelonLoader writes this file as TOML.
                foreach (var e in cat.Entries) lines.Add(e.Identifier + " = " + e.Text);
                lines.Add("");
            }
            File.WriteAllLines(FilePath, lines);
        }
    }
}
