/*
 * Runs the mod for its whole lifetime. It reads config, hooks run, load and sign-in events,
 * installs the encounter observers, network bridge and UI, and turns resolved encounters into
 * permanent grants. On the server, RunStarted creates the shared RunState, and Resolve and
 * GameOver turn evidence into Grants. Commit writes each grant to a local player's Ledger and
 * projects it into the game profile, or hands it to NetworkBridge for a remote player. Grants that
 * cannot be written go to a bounded pending list, which Update retries every ten seconds. Ledgers
 * and profile keys are cached per profile and released in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeyondMastery.API;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BeyondMastery.Game
{
    [BepInPlugin("com.valnetix.beyondmastery", "Beyond Mastery", "0.1.5")]
    [BepInDependency("com.bepis.r2api.language", BepInDependency.DependencyFlags.HardDependency)] [BepInDependency("___riskofthunder.RoR2BepInExPack", BepInDependency.DependencyFlags.HardDependency)] [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal NativeContent Content;
        /// <summary>
        /// Null whenever this instance is not the server, or no run is active; every resolution
        /// path checks it first.
        /// </summary>
        internal RunState Current;
        internal EncounterAdapters Encounters;
        internal NetworkBridge Network;

        /// <summary>
        /// Keyed by profile key, not by LocalUser, so users that map to the same key share one
        /// Ledger.
        /// </summary>
        readonly Dictionary<string, Ledger> ledgers = new Dictionary<string, Ledger>();
        /// <summary>
        /// Caches each signed-in user's profile key; SignedOut drops the entry so a later sign-in
        /// resolves the identity afresh.
        /// </summary>
        readonly Dictionary<LocalUser, string> profiles = new Dictionary<LocalUser, string>();
        /// <summary>
        /// Grants awaiting a retry, capped at 512 entries; a failed grant that arrives once the cap
        /// is reached is not kept.
        /// </summary>
        readonly List<Grant> pending = new List<Grant>();
        ConfigEntry<string> root;
        ConfigEntry<bool> offline, showHotlist, hideBossNames;
        internal string Status = "Waiting for an authoritative run";
        /// <summary>
        /// Unscaled-time deadline before the next retry pass over pending.
        /// </summary>
        float nextRetry;
        MeridianObserver meridian;
        bool properSaveInstalled;
        public static Plugin Instance { get; private set; }
        internal bool ShowBossHotlist => showHotlist.Value;
        internal bool HideBossNames => hideBossNames.Value;
        /// <summary>
        /// The false_son observer takes priority while it reports itself active; otherwise the
        /// adapters' current challenge is used.
        /// </summary>
        internal string ActiveChallenge => meridian?.Active == true ? "false_son" : Encounters.ActiveChallenge;
        /// <summary>
        /// "all_major_bosses" is trackable only if every required challenge is, checked by
        /// recursion; both collective choices share the single "collective" adapter.
        /// </summary>
        internal bool TrackingEnabled(string challenge) =>
            challenge == "false_son"
                ? meridian?.Installed == true
                : challenge == "all_major_bosses"
                    ? Catalogue.Required.All(TrackingEnabled)
                    : Encounters.Available(challenge == "collective_accept" || challenge == "collective_reject" ? "collective" : challenge);
        internal HashSet<string> UnavailableChallenges => new HashSet<string>(Catalogue.Challenges.Where(c => !TrackingEnabled(c.Key)).Select(c => c.Key));
        internal string TrackingSummary
        {
            get
            {
                // Counts contract keys with a live observer; false_son depends on the meridian
                // install rather than the adapters, so one missing adapter yields "7 / 8 boss
                // observers enabled".
                int enabled = EncounterContracts.All.Keys.Count(k => k == "false_son" ? meridian?.Installed == true : Encounters.Available(k));
                return enabled == 8 ? "All boss observers enabled" : enabled + " / 8 boss observers enabled; see marked rows";
            }
        }
        void Awake()
        {
            // Set first so the static console commands can reach this instance.
            Instance = this;
            root = Config.Bind("Storage", "Root", Ledger.DefaultRoot, "Permanent independent storage. Use bm_export before changing; migrate with bm_import after verification.");
            offline = Config.Bind("Storage", "UseOfflineIdentity", false, "For offline profiles: use a persisted local account UUID in the durable storage root. Keep this setting consistent; never mixes with online account namespaces.");
            showHotlist = Config.Bind("CharacterSelect", "ShowBossHotlist", true, "Show selected-survivor achievements in a separate character-select panel.");
            hideBossNames = Config.Bind("CharacterSelect", "HideBossNames", false, "Hide unearned encounter names in the hotlist to avoid boss spoilers.");
            // Built before the event subscriptions below, so handlers such as RunStarted never see
            // a null adapter or bridge.
            Content = new NativeContent(); Encounters = new EncounterAdapters(this); Network = new NetworkBridge(this);
            Run.onRunStartGlobal += RunStarted; Run.onRunDestroyGlobal += RunDestroyed; Run.onServerGameOver += GameOver;
            RoR2Application.onLoad += Loaded; LocalUserManager.onUserSignOut += SignedOut; LocalUserManager.onUserSignIn += SignedIn;
            SkinPreferences.Install();
            BeyondMastery.UI.NativeUI.Install(); BeyondMastery.UI.CharacterSelectHotlist.Install();
            Trace("RoR2 module at startup: " + typeof(Run).Module.ModuleVersionId);
            meridian = new MeridianObserver(this);
            // An install failure disables only this observer; startup continues and tracking
            // reports it unavailable.
            try { meridian.Install(); } catch (Exception e) { Warn("False Son observer unavailable: " + e.Message); }
            Encounters.Install();
            Trace(TrackingSummary);
            // The bridge is hooked only when ProperSave is present at one exact version; the flag
            // lets OnDestroy unhook only what was hooked.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.KingEnderBrine.ProperSave", out var save) && save.Metadata.Version.ToString() == "3.0.7") { ProperSaveBridge.Install(this); properSaveInstalled = true; }
        }
        /// <summary>
        /// Runs after game content loads: it resolves the roster, then reapplies stored grants for
        /// users already signed in. A ledger created inside GetLedger is restored there too, and
        /// Project skips items the profile already holds.
        /// </summary>
        void Loaded() { NativeContent.ResolveRoster(); foreach (var user in LocalUserManager.readOnlyLocalUsersList) { var ledger = GetLedger(user); if (ledger != null) Restore(user, ledger); } WriteDiagnostics(); }
        void SignedOut(LocalUser u) { profiles.Remove(u); }
        void SignedIn(LocalUser u) { var ledger = GetLedger(u); if (ledger != null) Restore(u, ledger); }
        /// <summary>
        /// Creates a ledger lazily on the first request for a profile key and restores it to the
        /// profile at once; any failure is reported through Warn and yields null rather than an
        /// exception.
        /// </summary>
        internal Ledger GetLedger(LocalUser user)
        {
            if (user?.userProfile == null) return null;
            try
            {
                var key = ProfileKeyFor(user); if (key == null) return null;
                if (!ledgers.TryGetValue(key, out var l)) { l = new Ledger(root.Value, key); ledgers.Add(key, l); Restore(user, l); }
                return l;
            }
            catch (Exception e) { Warn("Progress not saved: " + e.GetType().Name + " " + e.Message); return null; }
        }
        /// <summary>
        /// The server reads its own RunState; clients read the copy NetworkBridge holds for this
        /// profile's key.
        /// </summary>
        internal RunState ViewRun(LocalUser user) => NetworkServer.active ? Current : Network.View(ProfileKeyFor(user));
        /// <summary>
        /// Derives a stable key from the account identity plus the profile file name;
        /// UseOfflineIdentity swaps in a UUID persisted under the storage root. Returns null when
        /// there is no profile file or no identity, and sets Status to explain.
        /// </summary>
        internal string ProfileKeyFor(LocalUser user)
        {
            try
            {
                if (user?.userProfile == null || string.IsNullOrWhiteSpace(user.userProfile.fileName)) return null;
                if (profiles.TryGetValue(user, out var k)) return k;
                var account = offline.Value ? OfflineIdentity.LoadOrCreate(root.Value) : AccountIdentity.Resolve();
                if (account == null) { Status = "Account identity unavailable. Offline play can use Storage.UseOfflineIdentity."; return null; }
                k = Ledger.ProfileKey(account, user.userProfile.fileName);
                profiles[user] = k; return k;
            }
            catch (Exception e) { Warn("Profile identity unavailable: " + e.Message); return null; }
        }
        /// <summary>
        /// Local players resolve their own key; anyone else uses the key NetworkBridge reports for
        /// that network user.
        /// </summary>
        internal string Player(NetworkUser user)
        {
            var local = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(l => l.currentNetworkUser == user);
            return local != null ? ProfileKeyFor(local) : Network.PlayerKey(user);
        }
        /// <summary>
        /// Binds each participating player-team user to their preferred survivor; users without a
        /// key or a resolvable survivor are skipped.
        /// </summary>
        internal void BindPlayers()
        {
            if (Current == null) return;
            foreach (var user in NetworkUser.readOnlyInstancesList)
            {
                if (!user.isParticipating || user.master == null || user.master.teamIndex != TeamIndex.Player) continue;
                var key = Player(user); var survivor = BeyondMasteryAPI.Resolve(user.GetSurvivorPreference());
                if (key != null && survivor != null) Current.Bind(key, survivor.Key);
            }
        }
        void RunStarted(Run run)
        {
            // Clients never build run state, so no award is decided from local guesses.
            if (!NetworkServer.active) { Current = null; Status = "Waiting for negotiated host evidence; no guessed awards"; return; }
            // The Hard index is labelled Monsoon; any other index uses its enum name, and an
            // unnamed value becomes "Unsupported".
            Current = new RunState { Difficulty = run.selectedDifficulty == DifficultyIndex.Hard ? "Monsoon" : Enum.GetName(typeof(DifficultyIndex), run.selectedDifficulty) ?? "Unsupported", Mode = run.GetType().Name, Context = RunContext(run) };
            BindPlayers(); Status = TrackingSummary + " / " + Current.Difficulty; Trace(Status); Network.BroadcastState();
        }
        /// <summary>
        /// Describes the run as mods, enabled artifacts, expansion flags and the game module ID.
        /// Sorting makes the array independent of enumeration order, giving entries such as
        /// "artifact:&lt;name&gt;" and "expansion:&lt;name&gt;=True".
        /// </summary>
        static string[] RunContext(Run run)
        {
            var context = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => "mod:" + p.Metadata.GUID + "@" + p.Metadata.Version).ToList();
            for (int i = 0; i < ArtifactCatalog.artifactCount; i++) { var def = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i); if (def && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(def)) context.Add("artifact:" + def.cachedName); }
            foreach (var expansion in RoR2.ExpansionManagement.ExpansionCatalog.expansionDefs) if (expansion) context.Add("expansion:" + expansion.name + "=" + run.IsExpansionEnabled(expansion));
            context.Add("game-module:" + typeof(Run).Module.ModuleVersionId);
            return context.OrderBy(x => x).ToArray();
        }
        void RunDestroyed(Run run) { Current = null; Encounters.Clear(); }
        /// <summary>
        /// A null ending counts as a loss, because the win flag is `ending &amp;&amp;
        /// ending.isWin`.
        /// </summary>
        void GameOver(Run run, GameEndingDef ending) { if (Current == null) return; foreach (var g in Current.Finish(ending && ending.isWin)) Commit(g); Network.BroadcastState(); }
        internal void Resolve(Evidence evidence)
        {
            if (Current == null) return; var grants = Current.Resolve(evidence);
            // The participant count comes from the most recent evidence record for the same
            // encounter.
            Trace(evidence.Challenge + " resolved on " + Current.Difficulty + "; bound participants=" + Current.Evidence.LastOrDefault(e => e.Encounter == evidence.Encounter)?.Participants.Length + "; qualifying grants=" + grants.Count);
            foreach (var g in grants) Commit(g); Network.BroadcastState();
        }
        /// <summary>
        /// Returns true when the grant is written to a local ledger or queued for a remote player,
        /// and false when it is left in pending.
        /// </summary>
        internal bool Commit(Grant grant)
        {
            // Grants are matched to a local user by profile key, so a grant for a remote player
            // finds no user here.
            var user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => ProfileKeyFor(u) == grant.Player);
            if (user == null)
            {
                try { if (NetworkServer.active && Network.Queue(grant)) return true; } catch (Exception e) { Warn("Remote progress not saved: " + e.Message); }
                // Deduplicated by player, id and run, so the same award from a different run is
                // kept separately.
                if (!pending.Any(g => g.Player == grant.Player && g.Id == grant.Id && g.Run == grant.Run) && pending.Count < 512) pending.Add(grant); return false;
            }
            var ledger = GetLedger(user);
            // fresh is true only when Earn reports a new grant and the celebration has not been
            // claimed before; otherwise the grant is projected silently. The API is notified in
            // both cases.
            try { if (ledger == null) throw new System.IO.IOException("Ledger unavailable"); var fresh = ledger.Earn(grant) && ledger.ClaimCelebration(grant.Id); Project(user, grant, fresh); BeyondMasteryAPI.Earned(grant.Player, grant.Entitlement); return true; }
            catch (Exception e) { if (!pending.Any(g => g.Player == grant.Player && g.Id == grant.Id) && pending.Count < 512) pending.Add(grant); Warn("Progress not saved; pending retry: " + e.Message); return false; }
        }
        void Update()
        {
            try { meridian?.Sample(); }
            catch (Exception e) { Warn("False Son observer disabled: " + e.Message); meridian.Uninstall(); }
            Encounters?.Sample();
            Network?.Tick();
            // Retries at most every 10 seconds of unscaled time, so pausing does not stall
            // recovery.
            if (Time.unscaledTime < nextRetry) return; nextRetry = Time.unscaledTime + 10;
            // The list is snapshotted and cleared before looping, because Commit re-adds any grant
            // that fails again.
            var retry = pending.ToArray(); pending.Clear(); foreach (var g in retry) Commit(g);
        }
        void Project(LocalUser user, Grant g, bool celebrate)
        {
            var a = AchievementManager.GetAchievementDef(g.Id); var u = UnlockableCatalog.GetUnlockableDef(g.Entitlement);
            // Skips grants whose achievement or unlockable is not registered, whose reward does
            // not match the entitlement, or that are not among this mod's own unlockables.
            if (a == null || !u || a.unlockableRewardIdentifier != g.Entitlement || !Content.Unlockables.ContainsKey(g.Entitlement)) return;
            var silent = a.silent;
            // silent is flipped only to suppress the notification when not celebrating; finally
            // restores it even if a profile call throws.
            try { a.silent = !celebrate; if (!user.userProfile.HasAchievement(g.Id)) user.userProfile.AddAchievement(g.Id, false); if (!user.userProfile.HasUnlockable(u)) user.userProfile.GrantUnlockable(u); }
            finally { a.silent = silent; }
        }
        /// <summary>
        /// Reapplies every stored achievement grant silently, then reconciles skin preferences
        /// against the ledger.
        /// </summary>
        void Restore(LocalUser user, Ledger ledger)
        {
            foreach (var g in ledger.State.Grants.Values.Where(g => g.Id.StartsWith("BeyondMastery.achievement.")))
                Project(user, g, false);
            SkinPreferences.Reconcile(user, ledger);
        }
        internal void Trace(string message) => Logger.LogInfo(message);
        /// <summary>
        /// A warning identical to the current Status is not logged again, which stops the same
        /// failure from flooding the log every retry; the message also becomes what bm_status
        /// shows.
        /// </summary>
        internal void Warn(string message) { if (Status == message) return; Status = message; Logger.LogWarning(message); }
        void WriteDiagnostics()
        {
            Logger.LogInfo("Beyond Mastery storage: " + System.IO.Path.GetFullPath(root.Value));
            Logger.LogInfo("RoR2 MVID: " + typeof(Run).Module.ModuleVersionId);
            foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values) Logger.LogInfo("Plugin " + p.Metadata.GUID + " " + p.Metadata.Version);
        }
        [ConCommand(commandName = "bm_status", helpText = "Show Beyond Mastery status and durable storage path.")]
        static void StatusCommand(ConCommandArgs args) => UnityEngine.Debug.Log(Instance.TrackingSummary + "\n" + Instance.Encounters.Diagnostics + "\n" + Instance.Status + "\n" + System.IO.Path.GetFullPath(Instance.root.Value) + "\nProfile: " + Instance.ProfileKeyFor(args.GetSenderLocalUser()));
        [ConCommand(commandName = "bm_export", helpText = "bm_export <new absolute file path>; exports current local profile.")]
        static void Export(ConCommandArgs args) { var l = Instance.GetLedger(args.GetSenderLocalUser()) ?? throw new InvalidOperationException("No profile"); l.Export(args.GetArgString(0)); }
        [ConCommand(commandName = "bm_import", helpText = "bm_import <file>; merge only same profile and reset generation, silently.")]
        static void Import(ConCommandArgs args) { var u = args.GetSenderLocalUser(); var l = Instance.GetLedger(u) ?? throw new InvalidOperationException("No profile"); l.Import(args.GetArgString(0)); Instance.Restore(u, l); }
        [ConCommand(commandName = "bm_export_pending", helpText = "bm_export_pending <new absolute file path>; export unsaved grants for recovery. This is not a committed ledger.")]
        static void ExportPending(ConCommandArgs args)
        {
            // Only the sender's own pending grants are encoded; other players' entries stay out of
            // the file.
            var key = Instance.ProfileKeyFor(args.GetSenderLocalUser()); var bytes = Codec.Encode(Instance.pending.Where(g => g.Player == key).ToArray());
            // CreateNew refuses to overwrite an existing file.
            using var file = new System.IO.FileStream(args.GetArgString(0), System.IO.FileMode.CreateNew, System.IO.FileAccess.Write);
            // Flush(true) forces the bytes to disk before the stream closes.
            file.Write(bytes, 0, bytes.Length); file.Flush(true);
        }
        [ConCommand(commandName = "bm_reset", helpText = "bm_reset <profile hash> CONFIRM; relocks only this profile's Beyond Mastery grants with a durable reset generation.")]
        static void Reset(ConCommandArgs args)
        {
            // Requires the exact stored profile hash and the literal word CONFIRM, so a stray
            // command cannot relock a profile.
            var user = args.GetSenderLocalUser(); var l = Instance.GetLedger(user); if (l == null || args.GetArgString(0) != l.State.Profile || args.GetArgString(1) != "CONFIRM") throw new InvalidOperationException("Use bm_status and confirm the exact profile hash");
            // The grants are snapshotted before Reset, so the revocation loop works from the set
            // that existed before the reset.
            var ours = l.State.Grants.Values.ToArray(); l.Reset("RESET " + l.State.Profile);
            // Only grants whose id equals the catalogue achievement for their survivor and
            // challenge are revoked from the game profile, along with their unlockable when it
            // exists.
            foreach (var g in ours) if (g.Id == Catalogue.Achievement(g.Survivor, g.Challenge)) { user.userProfile.RevokeAchievement(g.Id); var u = UnlockableCatalog.GetUnlockableDef(g.Entitlement); if (u) user.userProfile.RevokeUnlockable(u); }
            user.userProfile.RequestEventualSave();
        }
        void OnDestroy()
        {
            // Every handler subscribed in Awake is removed, so a destroyed plugin receives no
            // further callbacks.
            Run.onRunStartGlobal -= RunStarted; Run.onRunDestroyGlobal -= RunDestroyed; Run.onServerGameOver -= GameOver; RoR2Application.onLoad -= Loaded; LocalUserManager.onUserSignOut -= SignedOut; LocalUserManager.onUserSignIn -= SignedIn;
            SkinPreferences.Uninstall();
            meridian?.Uninstall(); Network?.Dispose(); Encounters?.Dispose(); Content?.Dispose(); BeyondMastery.UI.NativeUI.Uninstall(); BeyondMastery.UI.CharacterSelectHotlist.Uninstall(); if (properSaveInstalled) ProperSaveBridge.Uninstall();
            foreach (var l in ledgers.Values) l.Dispose(); profiles.Clear(); Instance = null;
        }
    }
    internal static class AccountIdentity
    {
        /// <summary>
        /// Prefers the Steam ID when the client is running with a nonzero ID. Otherwise it uses the
        /// first local network user with a valid platform ID, and returns null if neither exists.
        /// </summary>
        public static string Resolve()
        {
            var steam = Facepunch.Steamworks.Client.Instance;
            if (steam != null && steam.SteamId != 0) return "steam:" + steam.SteamId;
            var user = LocalUserManager.readOnlyLocalUsersList.Select(u => u.currentNetworkUser).FirstOrDefault(u => u && u.id.HasValidValue());
            return user ? "platform:" + user.id.value + ":" + user.id.strValue : null;
        }
    }
    internal static class ProperSaveBridge
    {
        static Plugin plugin; const string Key = "com.valnetix.beyondmastery.run.v1";
        /// <summary>
        /// NoInlining keeps ProperSave type references inside these methods, so they are resolved
        /// only when the methods are called, after the presence check in Awake.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Install(Plugin p) { plugin = p; ProperSave.SaveFile.OnGatherSaveData += Gather; ProperSave.Loading.OnLoadingEnded += Loaded; }
        /// <summary>
        /// Only unfinished runs are saved; the checkpoint bytes are stored as a Base64 string in
        /// the save data.
        /// </summary>
        static void Gather(Dictionary<string, object> data) { if (plugin.Current != null && !plugin.Current.Ended) data[Key] = Convert.ToBase64String(Checkpoints.Save(plugin.Current)); }
        static void Loaded(ProperSave.SaveFile file)
        {
            // Encounter observations are cleared before the run is replaced, so stale samples
            // cannot resolve against the loaded state. Empty data leaves no run, and clients
            // receive the new state by broadcast.
            try { var data = file.TryGetModdedData<string>(Key); plugin.Encounters.Clear(); plugin.Current = string.IsNullOrEmpty(data) ? null : Checkpoints.Restore(Convert.FromBase64String(data)); plugin.Network.BroadcastState(); }
            catch (Exception e) { plugin.Current = null; plugin.Warn("Run checkpoint rejected; permanent grants retained: " + e.Message); }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Uninstall() { if (plugin == null) return; ProperSave.SaveFile.OnGatherSaveData -= Gather; ProperSave.Loading.OnLoadingEnded -= Loaded; plugin = null; }
    }
}
