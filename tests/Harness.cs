// Test helpers: a fresh game world per test, in an empty working folder, with the mod loaded as the loader does.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Host;
using MelonLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class G
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "gy-tests-" + Environment.ProcessId);
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        // cfg lines go into the [Graveyard] table of UserData/MelonPreferences.cfg before the mod loads.
        internal static World Start(params string[] cfg) => Start(null, cfg);
        // prepare runs in the fresh working folder before the mod loads.
        internal static World Start(Action prepare, params string[] cfg)
        {
            Directory.SetCurrentDirectory(Path.GetTempPath());
            if (Directory.Exists(Dir)) Directory.Delete(Dir, true);
            Directory.CreateDirectory(Path.Combine(Dir, "UserData"));
            Directory.SetCurrentDirectory(Dir);
            if (cfg.Length > 0) File.WriteAllText("UserData/MelonPreferences.cfg", "[Graveyard]\n" + string.Join("\n", cfg) + "\n");
            prepare?.Invoke();
            MelonLogger.ClearLines();
            return World.Start(TextWriter.Null);
        }
        internal static World Do(this World w, params string[] lines) { foreach (var l in lines) w.Exec(l); return w; }
        internal static GameObject Go(string name) => World.Find(name);
        internal static bool Logged(string text) => MelonLogger.Lines.Any(l => l.Contains(text));
        // The mod's private state and methods, for the rules tests.
        internal static object Get(this World w, string field) => w.Mod.GetType().GetField(field, Any).GetValue(w.Mod);
        internal static void Set(this World w, string field, object v) => w.Mod.GetType().GetField(field, Any).SetValue(w.Mod, v);
        internal static object Call(this World w, string method, params object[] args) => w.Mod.GetType().GetMethod(method, Any).Invoke(w.Mod, args);
        internal static string State(this World w, string field) => w.Get(field).ToString();
    }
}
