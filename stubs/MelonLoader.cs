// Stand-in for MelonLoader, the host that loads the mod: not the real loader, only the members the
// mod calls. Logs go to standard output; preferences come from UserData/MelonPreferences.cfg in the
// working directory.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    // Names a mod's type, name, version and author; the host finds the mod through it, and the mod's
    // log lines carry its name.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
        }

        public Type SystemType { get; }
        public string Name { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            LoggerInstance = new MelonLogger.Instance(GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>().Name);
        }

        public MelonLogger.Instance LoggerInstance { get; }

        public virtual void OnInitializeMelon() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    public static class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;

            public Instance(string name) => _name = name;

            public void Msg(string text) => Console.WriteLine($"[{_name}] {text}");
            public void Warning(string text) => Console.WriteLine($"[{_name}] [WARNING] {text}");
        }
    }

    public static class MelonPreferences
    {
        // A category holds the `Key = value` lines found under its `[Name]` line of the file.
        public static MelonPreferences_Category CreateCategory(string name)
        {
            var values = new Dictionary<string, string>();
            string path = Path.Combine("UserData", "MelonPreferences.cfg");
            if (File.Exists(path))
            {
                string section = null;
                foreach (string raw in File.ReadAllLines(path))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line[1..^1].Trim();
                    else if (section == name && eq > 0)
                        values[line[..eq].Trim()] = line[(eq + 1)..].Trim();
                }
            }
            return new MelonPreferences_Category(values);
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _values;

        internal MelonPreferences_Category(Dictionary<string, string> values) => _values = values;

        // The entry takes the file's value where the category holds one, else the default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value)
        {
            T value = _values.TryGetValue(identifier, out string text)
                ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)
                : default_value;
            return new MelonPreferences_Entry<T> { Value = value };
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
