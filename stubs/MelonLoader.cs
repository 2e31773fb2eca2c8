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
    // Names a mod's type, name, version and author; the host finds the mod through it.
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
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
                    if (line.StartsWith("[") && line.EndsWith("]"))
                        section = line.Substring(1, line.Length - 2).Trim();
                    else if (section == name && line.IndexOf('=') > 0)
                        values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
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
