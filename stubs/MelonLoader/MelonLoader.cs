// Plain stand-in for the MelonLoader mod loader, written from the mod's calls (not from MelonLoader's source).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public static class MelonLogger
    {
        internal static string CurrentName = "MelonLoader";
        internal static readonly List<string> Lines = new List<string>();
        static readonly object gate = new object();

        internal static void ClearLines() { lock (gate) Lines.Clear(); }

        internal static void Write(string name, string marker, string text)
        {
            lock (gate)
            {
                // Log lines go only to the console and to an in-memory list here, while
                // MelonLoader itself also writes each line to its log file.
                string line = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] [" + name + "] " + marker + text;
                Lines.Add(line);
                Console.Out.WriteLine(line);
            }
        }

        public static void Msg(string txt) => Write(CurrentName, "", txt);
        public static void Warning(string txt) => Write(CurrentName, "[Warning] ", txt);
        public static void Error(string txt) => Write(CurrentName, "[Error] ", txt);

        public class Instance
        {
            public Instance(string name) { Name = name ?? "MelonLoader"; }
            public string Name { get; }
            public void Msg(string txt) => Write(Name, "", txt);
            public void Warning(string txt) => Write(Name, "[Warning] ", txt);
            public void Error(string txt) => Write(Name, "[Error] ", txt);
        }
    }

    public abstract class MelonMod
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnLateUpdate() { }
        public virtual void OnFixedUpdate() { }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public HarmonyLib.Harmony HarmonyInstance { get; internal set; }
    }

    // The loader's start-up: what the host and the tests call to bring the mod up.
    internal static class Loader
    {
        static readonly HashSet<Assembly> patched = new HashSet<Assembly>();
        static readonly MelonLogger.Instance log = new MelonLogger.Instance("MelonLoader");

        internal static MelonMod Load(string dllPath) => Load(Assembly.LoadFrom(Path.GetFullPath(dllPath)));

        internal static MelonMod Load(Assembly asm)
        {
            if (asm == null) throw new ArgumentNullException(nameof(asm));
            var info = asm.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException("assembly " + asm.GetName().Name + " has no [assembly: MelonInfo(...)]");
            if (info.SystemType == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException("MelonInfo type " + info.SystemType + " is not a MelonMod");
            if (!MelonPreferences.Loaded) MelonPreferences.Load();
            log.Msg("Loading mod " + info.Name + " v" + info.Version + " by " + info.Author);
            var mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonLogger.CurrentName = info.Name;
            mod.HarmonyInstance = new HarmonyLib.Harmony(info.Author + "." + info.Name);
            bool first;
            lock (patched) first = patched.Add(asm);
            if (first)
            {
                try { mod.HarmonyInstance.PatchAll(asm); }
                catch (Exception e) { log.Error("Harmony patching of " + info.Name + " failed: " + e); throw; }
            }
            mod.OnInitializeMelon();
            return mod;
        }
    }
}
