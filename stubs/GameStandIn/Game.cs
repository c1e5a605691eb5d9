// Stand-in for the game's own runtime (RoR2), written from the plug-in's calls: the language table,
// catalogs filled by content loading, local users and their profiles, network users with masters and
// bodies, runs and their events, Karma, and the developer console.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    /// <summary>
    /// Every catalog is a plain list or dictionary, and internal methods are the hooks that raise
    /// the public events: RoR2Application.Loaded, ResourceAvailability.MakeAvailable,
    /// LocalUserManager.SignIn and SignOut, CharacterBody.Started (called from
    /// CharacterMaster.SpawnBody), Run.Begin and Run.GameOver. Run.GameOver raises onServerGameOver
    /// only while NetworkServer.active is true. A local user's profile is read from a text file by
    /// UserProfile.Load, and it is written back whenever RequestEventualSave runs, including at
    /// sign-out. The NetworkUser component that LocalUser.currentNetworkUser points at gives the
    /// master and body. DevConsole runs only the [ConCommand] methods that Register found, and each
    /// runs with the first local user as sender.
    /// </summary>
    public enum DifficultyIndex { Invalid = -1, Easy, Normal, Hard, Eclipse1, Eclipse2, Eclipse3, Eclipse4, Eclipse5, Eclipse6, Eclipse7, Eclipse8 }
    public enum TeamIndex : sbyte { None = -1, Neutral, Player, Monster, Lunar, Void }
    public enum BodyIndex { None = -1 }
    public enum ArtifactIndex { None = -1 }
    public enum ItemIndex { None = -1 }
    public enum CostTypeIndex { None, Money, LunarCoin }

    public static class Language
    {
        static readonly Dictionary<string, string> strings = new Dictionary<string, string>();
        internal static void SetString(string token, string text) => strings[token] = text;
        /// <summary>A token with no text reads as itself.</summary>
        public static string GetString(string token) => token != null && strings.TryGetValue(token, out var text) ? text : token;
    }

    public static class RoR2Application
    {
        public static event Action onLoad;
        internal static void Loaded() => onLoad?.Invoke();
    }

    public class SurvivorDef : ScriptableObject { public GameObject bodyPrefab; public string displayNameToken, cachedName; public bool hidden; }
    public class SkinDef : ScriptableObject { public UnlockableDef unlockableDef; public string nameToken; }
    public class UnlockableDef : ScriptableObject { public string cachedName, nameToken; public Func<string> getHowToUnlockString, getUnlockedString; }
    public class ArtifactDef : ScriptableObject { public string cachedName; }
    public class GameEndingDef : ScriptableObject { public bool isWin; }
    public class ItemDef : ScriptableObject { public ItemIndex itemIndex; }
    public class SceneDef : ScriptableObject { public string baseSceneName; }

    public static class SurvivorCatalog
    {
        internal static readonly List<SurvivorDef> defs = new List<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => defs;
        public static SurvivorDef FindSurvivorDef(string name) => defs.FirstOrDefault(d => string.Equals(d.cachedName, name, StringComparison.OrdinalIgnoreCase) || string.Equals(Language.GetString(d.displayNameToken), name, StringComparison.OrdinalIgnoreCase));
    }

    public static class BodyCatalog
    {
        internal static readonly List<GameObject> bodies = new List<GameObject>();
        public static BodyIndex FindBodyIndex(GameObject prefab) => (BodyIndex)bodies.IndexOf(prefab);
        public static string GetBodyName(BodyIndex index) => (int)index >= 0 && (int)index < bodies.Count ? bodies[(int)index].name : null;
        public static GameObject FindBodyPrefab(string name) => bodies.FirstOrDefault(b => b.name == name);
        public static GameObject GetBodyPrefab(BodyIndex index) => (int)index >= 0 && (int)index < bodies.Count ? bodies[(int)index] : null;
        /// <summary>Made available once content loading has filled the catalog.</summary>
        public static readonly ResourceAvailability availability = new ResourceAvailability();
    }

    /// <summary>Runs each waiting action once the resource is available; later ones run at once.</summary>
    public sealed class ResourceAvailability
    {
        Action waiting; bool available;
        public void CallWhenAvailable(Action action) { if (available) action(); else waiting += action; }
        internal void MakeAvailable() { available = true; var a = waiting; waiting = null; a?.Invoke(); }
    }

    public static class SkinCatalog
    {
        public static SkinDef[] GetBodySkinDefs(BodyIndex body) => BodyCatalog.GetBodyPrefab(body)?.GetComponent<ModelSkinController>()?.skins ?? Array.Empty<SkinDef>();
        public static SkinDef GetBodySkinDef(BodyIndex body, int index) { var all = GetBodySkinDefs(body); return index >= 0 && index < all.Length ? all[index] : null; }
        public static int FindLocalSkinIndexForBody(BodyIndex body, SkinDef skin) => Array.IndexOf(GetBodySkinDefs(body), skin);
    }

    public static class UnlockableCatalog
    {
        internal static readonly Dictionary<string, UnlockableDef> defs = new Dictionary<string, UnlockableDef>();
        public static UnlockableDef GetUnlockableDef(string name) => name != null && defs.TryGetValue(name, out var d) ? d : null;
    }

    public static class ArtifactCatalog
    {
        internal static readonly List<ArtifactDef> defs = new List<ArtifactDef>();
        public static int artifactCount => defs.Count;
        public static ArtifactDef GetArtifactDef(ArtifactIndex index) => (int)index >= 0 && (int)index < defs.Count ? defs[(int)index] : null;
    }

    public sealed class RunArtifactManager : MonoBehaviour
    {
        public static RunArtifactManager instance { get; private set; }
        internal readonly HashSet<ArtifactDef> enabledArtifacts = new HashSet<ArtifactDef>();
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        public bool IsArtifactEnabled(ArtifactDef def) => enabledArtifacts.Contains(def);
    }

    public sealed class AchievementDef
    {
        public string identifier, unlockableRewardIdentifier, nameToken, descriptionToken;
        public Type type;
        public string[] childAchievementIdentifiers;
        /// <summary>A silent achievement is added without the unlock notification.</summary>
        public bool silent;
        public Sprite achievedIcon { get; private set; }
        public void SetAchievedIcon(Sprite icon) => achievedIcon = icon;
    }

    public static class AchievementManager
    {
        internal static readonly Dictionary<string, AchievementDef> defs = new Dictionary<string, AchievementDef>();
        public static AchievementDef GetAchievementDef(string id) => id != null && defs.TryGetValue(id, out var d) ? d : null;
        public static IEnumerable<AchievementDef> allAchievementDefs => defs.Values;
    }

    public static class SceneCatalog
    {
        internal static SceneDef current;
        public static SceneDef GetSceneDefForCurrentScene() => current;
    }

    public sealed class BodyLoadoutManager
    {
        /// <summary>
        /// Holds only one skin index per body, and a body with no entry reads as skin 0. The game's
        /// body loadouts also hold skill choices, and Copy copies those too.
        /// </summary>
        internal readonly Dictionary<BodyIndex, uint> skins = new Dictionary<BodyIndex, uint>();
        public uint GetSkinIndex(BodyIndex body) => skins.TryGetValue(body, out var i) ? i : 0u;
        public void SetSkinIndex(BodyIndex body, uint index) => skins[body] = index;
    }
    public sealed class Loadout
    {
        public readonly BodyLoadoutManager bodyLoadoutManager = new BodyLoadoutManager();
        public void Copy(Loadout target) { target.bodyLoadoutManager.skins.Clear(); foreach (var p in bodyLoadoutManager.skins) target.bodyLoadoutManager.skins[p.Key] = p.Value; }
    }

    /// <summary>A local player's profile, saved as lines of text under the game folder's UserProfiles.</summary>
    public sealed class UserProfile
    {
        public static event Action<UserProfile> onLoadoutChangedGlobal;
        public string fileName;
        public readonly List<string> achievementsList = new List<string>();
        internal readonly HashSet<string> unlockables = new HashSet<string>();
        internal readonly Dictionary<string, int> eclipseLevels = new Dictionary<string, int>();
        public readonly Loadout loadout = new Loadout();
        internal string path;
        public bool HasAchievement(string id) => achievementsList.Contains(id);
        /// <summary>Adds the achievement and, unless its def is silent, announces it by name.</summary>
        public void AddAchievement(string id, bool isExternal)
        {
            if (HasAchievement(id)) return;
            achievementsList.Add(id);
            var def = AchievementManager.GetAchievementDef(id);
            if (def != null && !def.silent) UnityEngine.Debug.Log("Achievement unlocked: " + Language.GetString(def.nameToken));
            RequestEventualSave();
        }
        public void RevokeAchievement(string id) { achievementsList.Remove(id); }
        public bool HasUnlockable(UnlockableDef def) => def && unlockables.Contains(def.cachedName);
        public void GrantUnlockable(UnlockableDef def) { if (def && unlockables.Add(def.cachedName)) RequestEventualSave(); }
        public void RevokeUnlockable(UnlockableDef def) { if (def) unlockables.Remove(def.cachedName); }
        public void CopyLoadout(Loadout target) => loadout.Copy(target);
        public void SetLoadout(Loadout source) { source.Copy(loadout); onLoadoutChangedGlobal?.Invoke(this); RequestEventualSave(); }
        internal int EclipseLevel(SurvivorDef def) => def && eclipseLevels.TryGetValue(def.cachedName, out var l) ? l : 0;
        internal void SetEclipseLevel(SurvivorDef def, int level) { eclipseLevels[def.cachedName] = level; RequestEventualSave(); }
        /// <summary>
        /// Writes the whole profile to its file at once and synchronously. The game only marks the
        /// profile here and saves it later. A profile with no path, meaning one not made by Load,
        /// is never written.
        /// </summary>
        public void RequestEventualSave()
        {
            if (path == null) return;
            var lines = new List<string>();
            lines.AddRange(achievementsList.Select(a => "achievement " + a));
            lines.AddRange(unlockables.Select(u => "unlockable " + u));
            lines.AddRange(eclipseLevels.Select(e => "eclipse " + e.Key + " " + e.Value));
            lines.AddRange(loadout.bodyLoadoutManager.skins.Select(s => "skin " + BodyCatalog.GetBodyName(s.Key) + " " + s.Value));
            File.WriteAllLines(path, lines);
        }
        internal static UserProfile Load(string folder, string name)
        {
            Directory.CreateDirectory(folder);
            var p = new UserProfile { fileName = name, path = Path.Combine(folder, name + ".txt") };
            if (File.Exists(p.path))
                foreach (var parts in File.ReadAllLines(p.path).Select(l => l.Split(' ')))
                    switch (parts[0])
                    {
                        case "achievement": p.achievementsList.Add(parts[1]); break;
                        case "unlockable": p.unlockables.Add(parts[1]); break;
                        case "eclipse": p.eclipseLevels[parts[1]] = int.Parse(parts[2]); break;
                        case "skin": var body = BodyCatalog.bodies.FindIndex(b => b.name == parts[1]); if (body >= 0) p.loadout.bodyLoadoutManager.skins[(BodyIndex)body] = uint.Parse(parts[2]); break;
                    }
            return p;
        }
    }

    public sealed class LocalUser
    {
        public UserProfile userProfile { get; internal set; }
        public NetworkUser currentNetworkUser { get; internal set; }
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null;
        public UI.MPEventSystem eventSystem { get; } = new UI.MPEventSystem();
        /// <summary>The survivor chosen in the lobby, which the network user reports as its preference.</summary>
        internal SurvivorDef survivor;
    }

    public static class LocalUserManager
    {
        static readonly List<LocalUser> users = new List<LocalUser>();
        public static event Action<LocalUser> onUserSignIn, onUserSignOut;
        public static ReadOnlyCollection<LocalUser> readOnlyLocalUsersList => users.AsReadOnly();
        public static LocalUser GetFirstLocalUser() => users.FirstOrDefault();
        internal static LocalUser SignIn(UserProfile profile)
        {
            var user = new LocalUser { userProfile = profile, survivor = SurvivorCatalog.allSurvivorDefs.FirstOrDefault() };
            users.Add(user);
            onUserSignIn?.Invoke(user);
            return user;
        }
        internal static void SignOut(LocalUser user)
        {
            if (!users.Remove(user)) return;
            user.userProfile.RequestEventualSave();
            onUserSignOut?.Invoke(user);
        }
    }

    public struct NetworkUserId
    {
        public ulong value; public string strValue; public byte subId;
        public NetworkUserId(ulong value, string strValue = "", byte subId = 0) { this.value = value; this.strValue = strValue ?? ""; this.subId = subId; }
        public bool HasValidValue() => value != 0 || !string.IsNullOrEmpty(strValue);
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        static uint nextNetId;
        public NetworkInstanceId netId { get; internal set; }
        /// <summary>
        /// Each instance takes the next number from a static counter when it wakes. In UNet, the id
        /// is assigned when the object is spawned on the network.
        /// </summary>
        void Awake() => netId = new NetworkInstanceId(++nextNetId);
    }

    /// <summary>One player in the network session: a local player here, or a remote one a client added.</summary>
    public sealed class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instances = new List<NetworkUser>();
        public static ReadOnlyCollection<NetworkUser> readOnlyInstancesList => instances.AsReadOnly();
        public NetworkUserId id;
        public CharacterMaster master;
        public bool isParticipating = true;
        internal LocalUser localUser;
        internal NetworkConnection connection;
        internal SurvivorDef survivorPreference;
        public SurvivorDef GetSurvivorPreference() => localUser != null ? localUser.survivor : survivorPreference;
        void OnEnable() { if (!instances.Contains(this)) instances.Add(this); }
        void OnDestroy() { instances.Remove(this); if (localUser != null && localUser.currentNetworkUser == this) localUser.currentNetworkUser = null; }
    }

    public sealed class HealthComponent : MonoBehaviour { public bool alive = true; }

    public sealed class CharacterBody : MonoBehaviour
    {
        public static event Action<CharacterBody> onBodyStartGlobal;
        public HealthComponent healthComponent;
        public BodyIndex bodyIndex = BodyIndex.None;
        public Texture portraitIcon;
        internal static void Started(CharacterBody body) => onBodyStartGlobal?.Invoke(body);
    }

    public sealed class TeamComponent : MonoBehaviour
    {
        static readonly List<TeamComponent> members = new List<TeamComponent>();
        public TeamIndex teamIndex;
        void OnEnable() => members.Add(this);
        void OnDisable() => members.Remove(this);
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex team) => members.Where(m => m && m.teamIndex == team).ToList().AsReadOnly();
    }

    public sealed class CharacterMaster : MonoBehaviour
    {
        public TeamIndex teamIndex;
        public bool playerControlled;
        internal GameObject body;
        public CharacterBody GetBody() => body ? body.GetComponent<CharacterBody>() : null;
        public GameObject GetBodyObject() => body ? body : null;
        /// <summary>Spawns a body from the prefab for this master: the body is a scene object, so it goes with the scene.</summary>
        internal CharacterBody SpawnBody(GameObject prefab)
        {
            if (body) Destroy(body);
            body = Instantiate(prefab);
            body.name = prefab.name; body.SetActive(true);
            var b = body.GetComponent<CharacterBody>();
            b.healthComponent = body.GetComponent<HealthComponent>() ?? body.AddComponent<HealthComponent>();
            var team = body.GetComponent<TeamComponent>() ?? body.AddComponent<TeamComponent>(); team.teamIndex = teamIndex;
            CharacterBody.Started(b);
            return b;
        }
        internal void Kill() { var b = GetBody(); if (!b) return; b.healthComponent.alive = false; Destroy(b.gameObject); body = null; }
    }

    public sealed class KarmaManager : MonoBehaviour
    {
        public static KarmaManager instance { get; private set; }
        internal int karma; internal bool karmaEnabled;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        public bool IsKarmaEnabled() => karmaEnabled;
        public int GetEffectiveKarma() => karmaEnabled ? karma : 0;
    }

    public class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public static event Action<Run> onRunStartGlobal, onRunDestroyGlobal;
        public static event Action<Run, GameEndingDef> onServerGameOver;
        public DifficultyIndex selectedDifficulty;
        internal readonly HashSet<ExpansionManagement.ExpansionDef> expansions = new HashSet<ExpansionManagement.ExpansionDef>();
        public bool IsExpansionEnabled(ExpansionManagement.ExpansionDef def) => expansions.Contains(def);
        internal void Begin() { instance = this; onRunStartGlobal?.Invoke(this); }
        internal void GameOver(GameEndingDef ending) { if (NetworkServer.active) onServerGameOver?.Invoke(this, ending); }
        void OnDestroy() { if (instance == this) instance = null; onRunDestroyGlobal?.Invoke(this); }
    }

    public class EclipseRun : Run
    {
        public static int GetLocalUserSurvivorCompletedEclipseLevel(LocalUser user, SurvivorDef survivor) => user?.userProfile?.EclipseLevel(survivor) ?? 0;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ConCommandAttribute : Attribute { public string commandName, helpText; }

    public struct ConCommandArgs
    {
        public List<string> userArgs;
        public NetworkUser sender;
        public string commandName;
        internal LocalUser localUser;
        public LocalUser GetSenderLocalUser() { var s = sender; return localUser ?? LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.currentNetworkUser == s); }
        public string GetArgString(int index) => index < userArgs.Count ? userArgs[index] : throw new ArgumentException("Argument " + index + " is missing");
    }

    /// <summary>The developer console: static [ConCommand] methods found by reflection in the loaded assemblies.</summary>
    public static class DevConsole
    {
        static readonly Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        internal static void Register(IEnumerable<Assembly> assemblies)
        {
            foreach (var asm in assemblies)
                foreach (var type in asm.GetTypes())
                    foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                        if (m.GetCustomAttribute<ConCommandAttribute>() is { } c) commands[c.commandName] = m;
        }
        public static bool Has(string name) => commands.ContainsKey(name);
        /// <summary>Runs a command as the console does, with the first local user as sender; a failure is printed.</summary>
        public static void Run(string name, IEnumerable<string> args)
        {
            var user = LocalUserManager.GetFirstLocalUser();
            var a = new ConCommandArgs { commandName = name, userArgs = args.ToList(), localUser = user, sender = user?.currentNetworkUser };
            try { commands[name].Invoke(null, new object[] { a }); }
            catch (TargetInvocationException e) { UnityEngine.Debug.Log("Command failed: " + e.InnerException.GetType().Name + ": " + e.InnerException.Message); }
        }
    }
}

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef : UnityEngine.ScriptableObject { }
    public static class ExpansionCatalog { internal static readonly List<ExpansionDef> defs = new List<ExpansionDef>(); public static IEnumerable<ExpansionDef> expansionDefs => defs; }
}

namespace RoR2.Achievements
{
    public abstract class BaseAchievement
    {
        public virtual void OnInstall() { }
        public virtual void OnUninstall() { }
        public virtual bool UserMeetsRequirements() => false;
    }
}

namespace RoR2.UI
{
    public sealed class MPEventSystem { }
}

namespace RoR2.Networking
{
    /// <summary>The game's network session events, and which network users a connection brought.</summary>
    public static class NetworkManagerSystem
    {
        public static event Action onStartServerGlobal, onStopClientGlobal;
        public static event Action<NetworkClient> onStartClientGlobal;
        public static IEnumerable<NetworkUser> GetConnectionNetworkUsers(NetworkConnection connection) => NetworkUser.readOnlyInstancesList.Where(u => u.connection != null && u.connection == connection);
        internal static void ServerStarted() => onStartServerGlobal?.Invoke();
        internal static void ClientStarted(NetworkClient client) => onStartClientGlobal?.Invoke(client);
        internal static void ClientStopped() => onStopClientGlobal?.Invoke();
    }
}
