// Stand-in for the MelonLoader mod loader: loads a mod assembly, gives it a logger, Harmony and
// preferences read from UserData/MelonPreferences.cfg. The host calls the mod's callbacks itself.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Tomlyn;
using Tomlyn.Model;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
    }

    public abstract class MelonMod
    {
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
    }

    /// <summary>The loader's start: what it does for each mod assembly it finds.</summary>
    public static class Loader
    {
        public static MelonMod Load(Assembly asm)
        {
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()
                       ?? throw new InvalidOperationException(asm.GetName().Name + " has no MelonInfo.");
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Name);
            // A fresh load replaces any earlier one in this process.
            mod.HarmonyInstance.UnpatchAll(info.Name);
            mod.HarmonyInstance.PatchAll(asm);
            mod.LoggerInstance.Msg($"{info.Name} v{info.Version} by {info.Author}");
            mod.OnInitializeMelon();
            return mod;
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Writes only to standard output with the name in brackets; MelonLoader's logger also
            /// prefixes a timestamp and writes to its log file.
            /// </summary>
            public void Msg(string txt) => Console.WriteLine($"[{_name}] {txt}");
            public void Warning(string txt) => Console.WriteLine($"[{_name}] [Warning] {txt}");
        }
    }

    public static class MelonPreferences
    {
        /// <summary>
        /// Relative, so it resolves against the process's working directory, whereas MelonLoader
        /// keeps UserData in the game's folder.
        /// </summary>
        public static string FilePath = Path.Combine("UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            TomlTable values = null;
            if (File.Exists(FilePath)
                && TomlSerializer.Deserialize<TomlTable>(File.ReadAllText(FilePath)).TryGetValue(identifier, out var t))
                values = t as TomlTable;
            return new MelonPreferences_Category(identifier, displayName, values);
        }
    }

    public class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        public readonly Dictionary<string, object> Entries = new Dictionary<string, object>();
        private readonly TomlTable _values;

        internal MelonPreferences_Category(string identifier, string displayName, TomlTable values)
        {
            Identifier = identifier; DisplayName = displayName; _values = values;
        }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value,
            string display_name = null, string description = null)
        {
            var e = new MelonPreferences_Entry<T> { Value = default_value, Description = description };
            if (_values != null && _values.TryGetValue(identifier, out var v))
                e.Value = (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
            Entries[identifier] = e;
            return e;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
        public string Description { get; set; }
    }
}
