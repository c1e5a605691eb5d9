// Stand-in for BepInEx (plug-in base class, attributes, config files, logging, the chainloader), for the three
// mods the plug-in depends on (R2API language, RoR2BepInExPack, ProperSave) as loadable plug-ins, for R2API's
// LanguageAPI and for Facepunch.Steamworks' Client. Written from the plug-in's calls and the stand-in game's needs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID; public string Name { get; } = Name;
        public Version Version { get; } = new Version(Version);
        public override string ToString() => $"[{Name} {Version}]";
    }

    /// <summary>
    /// This stub's constructor takes only a GUID and flags, so a dependency cannot ask for a
    /// minimum version; BepInEx also accepts a minimum version string and skips a plug-in whose
    /// dependency is older than it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency(string DependencyGUID, BepInDependency.DependencyFlags Flags = BepInDependency.DependencyFlags.HardDependency) : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; } = DependencyGUID;
        public DependencyFlags Flags { get; } = Flags;
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        internal Type Type;
        public override string ToString() => Metadata.ToString();
    }

    public static class Paths
    {
        public static string GameRootPath { get; internal set; } = Directory.GetCurrentDirectory(); // set by Chainloader.Initialize
        public static string ConfigPath => Path.Combine(GameRootPath, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        ConfigFile config; ManualLogSource logger;
        // Created on first use from the class's [BepInPlugin], so they are there when AddComponent runs Awake.
        BepInPlugin Metadata => GetType().GetCustomAttribute<BepInPlugin>() ?? new BepInPlugin(GetType().FullName, GetType().Name, "0.0.0");
        /// <summary>
        /// Config and Logger are made on first use, and a class without [BepInPlugin] gets metadata
        /// built from its type name with version 0.0.0; BepInEx's own base class builds both in its
        /// constructor and throws when the attribute is missing.
        /// </summary>
        protected ConfigFile Config => config ??= new ConfigFile(Path.Combine(Paths.ConfigPath, Metadata.GUID + ".cfg"), Metadata);
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Metadata.Name);
    }
}

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase(ConfigFile file, string section, string key, string description)
    {
        internal readonly ConfigFile File = file;
        internal readonly string Section = section, Key = key, Description = description;
        internal abstract Type SettingType { get; }
        internal abstract string ValueText { get; } internal abstract string DefaultText { get; }
        internal static string Format(object v) => v is bool b ? (b ? "true" : "false") : Convert.ToString(v, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, string description) : base(file, section, key, description) { DefaultValue = value = defaultValue; }
        public T DefaultValue { get; }
        public T Value { get => value; set { this.value = value; File.Save(); } }
        internal void Load(T v) => value = v;
        internal override Type SettingType => typeof(T);
        internal override string ValueText => Format(value); internal override string DefaultText => Format(DefaultValue);
    }

    public class ConfigFile
    {
        readonly BepInPlugin owner;
        readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // Every Section/Key = value read from the file, so values of entries not bound (yet) survive a save.
        readonly Dictionary<(string, string), string> read = new Dictionary<(string, string), string>();
        public string ConfigFilePath { get; }

        public ConfigFile(string path, BepInPlugin owner = null)
        {
            ConfigFilePath = path; this.owner = owner;
            if (!System.IO.File.Exists(path)) return;
            var section = "";
            foreach (var raw in System.IO.File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                var eq = line.IndexOf('=');
                if (eq > 0) read[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Each call makes a new entry, even for a Section/Key already bound, and Save writes
            // the first such entry's value; BepInEx instead returns the entry already bound for
            // that key.
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            if (read.TryGetValue((section, key), out var text))
            {
                try { entry.Load((T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture)); }
                catch (FormatException) { Console.WriteLine($"[Warning:BepInEx] {Path.GetFileName(ConfigFilePath)}: [{section}] {key} = {text} is not a {typeof(T).Name}; using the default"); }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new List<string>();
            if (owner != null) lines.AddRange(new[] { $"## Settings file was created by plugin {owner.Name} v{owner.Version}", "## Plugin GUID: " + owner.GUID, "" });
            var keys = entries.Select(e => (e.Section, e.Key)).Concat(read.Keys).Distinct().OrderBy(k => k.Item1, StringComparer.Ordinal).ThenBy(k => k.Item2, StringComparer.Ordinal);
            foreach (var group in keys.GroupBy(k => k.Item1))
            {
                lines.Add($"[{group.Key}]"); lines.Add("");
                foreach (var k in group)
                {
                    var e = entries.FirstOrDefault(x => x.Section == k.Item1 && x.Key == k.Item2);
                    if (e == null) { lines.Add($"{k.Item2} = {read[k]}"); lines.Add(""); continue; }
                    if (!string.IsNullOrEmpty(e.Description)) lines.AddRange(e.Description.Split('\n').Select(d => "## " + d.TrimEnd('\r')));
                    lines.AddRange(new[] { "# Setting type: " + e.SettingType.Name, "# Default value: " + e.DefaultText, $"{e.Key} = {e.ValueText}", "" });
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)));
            System.IO.File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource(string name)
    {
        public string SourceName { get; } = name;
        /// <summary>
        /// Messages go straight to the console with a padded level tag; BepInEx's log sources hand
        /// them to its listeners, such as its console and log file, instead.
        /// </summary>
        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data); public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Bootstrap
{
    using UnityEngine;

    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        static readonly ManualLogSource log = new ManualLogSource("BepInEx");

        public static void Initialize(string gameRoot) => Paths.GameRootPath = Path.GetFullPath(gameRoot);

        /// <summary>Creates every [BepInPlugin] of the assemblies (and the stand-in's own) whose hard dependencies are present, dependencies first.</summary>
        public static List<BaseUnityPlugin> Load(IEnumerable<Assembly> assemblies)
        {
            var candidates = new Dictionary<string, PluginInfo>();
            foreach (var type in assemblies.Append(typeof(Chainloader).Assembly).Distinct().SelectMany(Types)
                         .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(t)).OrderBy(t => t.FullName, StringComparer.Ordinal))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                if (meta == null) continue;
                if (PluginInfos.ContainsKey(meta.GUID) || candidates.ContainsKey(meta.GUID)) { log.LogWarning($"Skipping {meta} ({type.FullName}): a plug-in with GUID {meta.GUID} is already there"); continue; }
                candidates[meta.GUID] = new PluginInfo { Metadata = meta, Type = type, Dependencies = type.GetCustomAttributes<BepInDependency>().ToList() };
            }
            // Loadable when every hard dependency is already loaded or itself loadable (a cycle is not).
            var state = new Dictionary<string, bool?>();
            bool Loadable(string guid)
            {
                if (PluginInfos.ContainsKey(guid)) return true;
                if (!candidates.TryGetValue(guid, out var info)) return false;
                if (state.TryGetValue(guid, out var known)) return known ?? false;
                state[guid] = null;
                foreach (var d in info.Dependencies.Where(d => d.Flags.HasFlag(BepInDependency.DependencyFlags.HardDependency)))
                    if (!Loadable(d.DependencyGUID))
                    {
                        log.LogError($"Skipping {info.Metadata}: " + (candidates.ContainsKey(d.DependencyGUID) ? $"its dependency {d.DependencyGUID} cannot be loaded" : $"missing dependency {d.DependencyGUID}"));
                        return (state[guid] = false).Value;
                    }
                return (state[guid] = true).Value;
            }
            var order = new List<PluginInfo>(); var visited = new HashSet<string>();
            void Visit(string guid)
            {
                if (!candidates.TryGetValue(guid, out var info) || !Loadable(guid) || !visited.Add(guid)) return;
                foreach (var d in info.Dependencies) Visit(d.DependencyGUID);
                order.Add(info);
            }
            foreach (var guid in candidates.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            foreach (var info in order) PluginInfos[info.Metadata.GUID] = info;
            var loaded = new List<BaseUnityPlugin>();
            foreach (var info in order)
            {
                log.LogInfo($"Loading {info.Metadata}");
                // Each plug-in gets its own GameObject named by its GUID; BepInEx adds every
                // plug-in component to one shared manager object.
                var host = new GameObject(info.Metadata.GUID);
                Object.DontDestroyOnLoad(host);
                // Unity logs an exception thrown by Awake and keeps the component; so does this.
                try { info.Instance = (BaseUnityPlugin)host.AddComponent(info.Type); loaded.Add(info.Instance); }
                catch (Exception e) { log.LogError($"Error creating {info.Metadata}: {e}"); }
            }
            return loaded;
        }

        static IEnumerable<Type> Types(Assembly a) { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } }
    }
}

namespace R2API
{
    [BepInEx.BepInPlugin("com.bepis.r2api.language", "R2API.Language", "1.0.0")] public sealed class LanguagePlugin : BepInEx.BaseUnityPlugin { }
    /// <summary>Writes the game's own language table.</summary>
    public static class LanguageAPI { public static void Add(string token, string text) => RoR2.Language.SetString(token, text); }
}
namespace RoR2BepInExPack { [BepInEx.BepInPlugin("___riskofthunder.RoR2BepInExPack", "RoR2BepInExPack", "1.0.0")] public sealed class RoR2BepInExPackPlugin : BepInEx.BaseUnityPlugin { } }
namespace ProperSave { [BepInEx.BepInPlugin("com.KingEnderBrine.ProperSave", "ProperSave", "3.0.7")] public sealed class ProperSavePlugin : BepInEx.BaseUnityPlugin { } }

namespace Facepunch.Steamworks
{
    /// <summary>Instance is null unless the stand-in game was started with a Steam id (Start).</summary>
    public sealed class Client(ulong steamId)
    {
        public static Client Instance { get; private set; }
        public ulong SteamId { get; } = steamId;
        public static Client Start(ulong steamId) => Instance = new Client(steamId);
    }
}
