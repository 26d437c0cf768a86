// Stand-in for MelonLoader: the mod base class and its attributes, the console logger, the
// UserData folder, and MelonPreferences saved to and read from UserData/MelonPreferences.cfg (TOML).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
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
        public string DownloadLink { get; }
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type; Name = name; Version = version; Author = author; DownloadLink = downloadLink;
        }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public string Developer { get; }
        public string Name { get; }
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
    }

    public abstract class MelonBase
    {
        public MelonLogger.Instance LoggerInstance { get; set; }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnGUI() { }
        public virtual void OnDeinitializeMelon() { }
    }

    public static class MelonLogger
    {
        /// <summary>Where log lines go; the console unless the host sets another writer.</summary>
        public static TextWriter Out = Console.Out;

        public sealed class Instance
        {
            readonly string _name;
            public Instance(string name) { _name = name; }
            /// <summary>
            /// Lines go only to Out, the console unless the host swaps it. MelonLoader's logger
            /// also writes every line to its log file.
            /// </summary>
            void Write(string level, string text) { lock (Out) Out.WriteLine($"[{DateTime.Now:HH:mm:ss.fff}] [{_name}] {level}{text}"); }
            public void Msg(string text) => Write("", text);
            public void Msg(object o) => Write("", o?.ToString());
            public void Warning(string text) => Write("[WARNING] ", text);
            public void Error(string text) => Write("[ERROR] ", text);
            public void Error(string text, Exception e) => Write("[ERROR] ", text + "\n" + e);
        }

        public static void Msg(string text) => new Instance("MelonLoader").Msg(text);
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public bool IsHidden { get; internal set; }
        internal abstract object Boxed { get; }
        internal abstract void Load(object tomlValue);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        public T Value { get; set; }
        public T DefaultValue { get; internal set; }
        internal override object Boxed => Value;
        internal override void Load(object v)
        {
            try
            {
                object converted = typeof(T) == typeof(float) ? Convert.ToSingle(v, CultureInfo.InvariantCulture)
                    : typeof(T) == typeof(int) ? Convert.ToInt32(v, CultureInfo.InvariantCulture)
                    : typeof(T) == typeof(bool) ? (object)(v is bool b ? b : throw new FormatException())
                    : typeof(T) == typeof(string) ? (object)(v is string s ? s : throw new FormatException())
                    : Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture);
                Value = (T)converted;
            }
            catch (Exception) { Value = DefaultValue; } // a value of the wrong kind falls back to the default
        }
    }

    public sealed class MelonPreferences_Category
    {
        public string Identifier { get; }
        public string DisplayName { get; }
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string id, string display) { Identifier = id; DisplayName = display; }

        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null, bool is_hidden = false)
        {
            var e = (MelonPreferences_Entry<T>)Entries.FirstOrDefault(x => x.Identifier == identifier);
            if (e != null) return e;
            e = new MelonPreferences_Entry<T> { Identifier = identifier, DisplayName = display_name ?? identifier, Description = description, IsHidden = is_hidden, DefaultValue = default_value, Value = default_value };
            var table = MelonPreferences.FileTable(Identifier);
            if (table != null && table.TryGetValue(identifier, out var stored)) e.Load(stored);
            Entries.Add(e);
            return e;
        }


        /// <summary>
        /// printmsg is ignored, so no "saved" message is ever logged, whereas MelonLoader logs one
        /// when it is true.
        /// </summary>
        public void SaveToFile(bool printmsg = true) => MelonPreferences.Save();
    }

    public static class MelonPreferences
    {
        static readonly List<MelonPreferences_Category> _categories = new List<MelonPreferences_Category>();
        static TomlTable _file;

        public static string FilePath => Path.Combine(Utils.MelonEnvironment.UserDataDirectory, "MelonPreferences.cfg");

        internal static TomlTable FileTable(string category)
        {
            if (_file == null)
            {
                _file = new TomlTable();
                try
                {
                    if (File.Exists(FilePath)) _file = Toml.ToModel(File.ReadAllText(FilePath));
                }
                catch (Exception e) { MelonLogger.Msg("MelonPreferences.cfg could not be read: " + e.Message); }
            }
            return _file.TryGetValue(category, out var t) ? t as TomlTable : null;
        }

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var c = _categories.FirstOrDefault(x => x.Identifier == identifier);
            if (c != null) return c;
            FileTable(identifier);
            c = new MelonPreferences_Category(identifier, display_name ?? identifier);
            _categories.Add(c);
            return c;
        }


        /// <summary>Writes every category: the ones made this run and the ones only read from the file.</summary>
        public static void Save()
        {
            FileTable("");
            foreach (var c in _categories)
            {
                var t = new TomlTable();
                foreach (var e in c.Entries)
                    t[e.Identifier] = e.Boxed is float f ? double.Parse(f.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture) : e.Boxed is int i ? (long)i : e.Boxed ?? "";
                _file[c.Identifier] = t;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, Toml.FromModel(_file));
        }


        /// <summary>Forgets what was read and made (the host starting afresh, as a new game process does).</summary>
    }
}

namespace MelonLoader.Utils
{
    public static class MelonEnvironment
    {
        /// <summary>
        /// Settable here and taken from the working directory when the class first loads.
        /// MelonLoader sets it itself to the game's folder and gives mods no public setter.
        /// </summary>
        public static string GameRootDirectory { get; set; } = Directory.GetCurrentDirectory();
        public static string UserDataDirectory => Path.Combine(GameRootDirectory, "UserData");
    }
}
