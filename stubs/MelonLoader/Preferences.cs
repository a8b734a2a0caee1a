// Plain stand-in for the MelonLoader mod loader's preferences, written from the mod's calls: one TOML file
// (UserData/MelonPreferences.cfg) read and written through Tomlet, a table per category, a key per entry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static string FilePath;
        internal static bool Loaded;
        static TomlDocument doc;
        static readonly List<MelonPreferences_Category> categories = new List<MelonPreferences_Category>();

        // Reads the file and forgets the categories made so far; a missing or unreadable file reads as empty.
        internal static void Load(string path = "UserData/MelonPreferences.cfg")
        {
            FilePath = Path.GetFullPath(path); categories.Clear(); doc = null; Loaded = true;
            try { if (File.Exists(FilePath)) doc = new TomlParser().Parse(File.ReadAllText(FilePath)); }
            catch (Exception e) { MelonLogger.Warning("could not read " + FilePath + ": " + e.Message); }
            doc ??= TomlDocument.CreateEmpty();
        }
        public static MelonPreferences_Category CreateCategory(string identifier)
        {
            if (!Loaded) Load();
            var c = categories.Find(x => x.Identifier == identifier);
            if (c == null) categories.Add(c = new MelonPreferences_Category(identifier));
            return c;
        }
        public static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            File.WriteAllText(FilePath, doc.SerializedValue);
        }
        internal static TomlTable Table(string id)
        {
            if (doc.TryGetValue(id, out var v) && v is TomlTable t) return t;
            doc.PutValue(id, t = new TomlTable(), true);
            return t;
        }
    }

    public class MelonPreferences_Category
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();
        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }
        public string Identifier { get; }
        // A value in the file wins over the default; an entry the file lacks is written with its default.
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (entries.TryGetValue(identifier, out var old)) return (MelonPreferences_Entry<T>)old;
            var e = new MelonPreferences_Entry<T>(this, identifier, default_value, description ?? display_name);
            entries[identifier] = e;
            if (MelonPreferences.Table(Identifier).TryGetValue(identifier, out var v) && MelonPreferences_Entry<T>.TryRead(v, out T got)) e.value = got;
            else e.Write();
            return e;
        }
    }

    public class MelonPreferences_Entry<T>
    {
        internal T value;
        readonly MelonPreferences_Category category;
        readonly string comment;
        internal MelonPreferences_Entry(MelonPreferences_Category cat, string identifier, T def, string comment) { category = cat; Identifier = identifier; value = def; this.comment = comment; }
        public string Identifier { get; }
        /// <summary>
        /// Value only has a getter here, while MelonLoader's entry Value can also be set.
        /// </summary>
        public T Value { get => value; }

        internal void Write()
        {
            // Only bool, int, float and string values can be written here, and any other type
            // throws; MelonLoader serializes other types through Tomlet as well.
            TomlValue v = value switch
            {
                bool b => TomlBoolean.ValueOf(b),
                int i => new TomlLong(i),
                float f => new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)),
                string s => new TomlString(s),
                _ => throw new NotSupportedException("preference type " + typeof(T)),
            };
            v.Comments.PrecedingComment = comment;
            MelonPreferences.Table(category.Identifier).PutValue(Identifier, v, true);
            MelonPreferences.Save();
        }
        internal static bool TryRead(TomlValue v, out T result)
        {
            object r = typeof(T) == typeof(float) ? v is TomlDouble d ? (float)d.Value : v is TomlLong l ? (float)l.Value : null
                : typeof(int) == typeof(T) ? (v is TomlLong n ? (int)n.Value : null)
                : typeof(T) == typeof(bool) ? (v is TomlBoolean b ? b.Value : null)
                : typeof(T) == typeof(string) ? (v as TomlString)?.Value : null;
            result = r is T t ? t : default;
            return r is T;
        }
    }
}
