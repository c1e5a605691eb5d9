using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Facepunch.Steamworks;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using RoR2;
using UnityEngine.Networking;

namespace BeyondMastery.Game
{
    [BepInPlugin("com.valnetix.beyondmastery", "Beyond Mastery", "0.1.0")]
    [BepInDependency("com.bepis.r2api.language")]
    [BepInDependency("___riskofthunder.RoR2BepInExPack")]
    [BepInDependency("com.KingEnderBrine.ProperSave", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public static Plugin Instance { get; private set; }
        internal const string SupportedMvid = "1189835d-0fbe-45e7-8dc9-17f7e9a40d5b";
        private bool supported, properSaveInstalled;
        private readonly Dictionary<string, Ledger> ledgers = new Dictionary<string, Ledger>();
        private readonly Dictionary<LocalUser, string> profiles = new Dictionary<LocalUser, string>();
        private readonly List<Grant> pending = new List<Grant>();
        internal NativeContent Content; internal RunState Current; internal EncounterAdapters Encounters; internal NetworkBridge Network;
        internal string Status = "Waiting for an authoritative run";
        private BepInEx.Configuration.ConfigEntry<string> root;
        private BepInEx.Configuration.ConfigEntry<bool> offline;
        private float nextRetry;

        private void Awake()
        {
            Instance = this;
            root = Config.Bind("Storage", "Root", Ledger.DefaultRoot, "Permanent independent storage. Use bm_export before changing; migrate with bm_import after verification.");
            offline = Config.Bind("Storage", "UseOfflineIdentity", false, "For offline profiles: use a persisted local account UUID in the durable storage root. Keep this setting consistent; never mixes with online account namespaces.");
            // Encounter tracking is gated on the exact module version id of the game assembly. Any
            // other build leaves adapters uninstalled but keeps the ledger, UI and commands
            // working.
            supported = typeof(Run).Module.ModuleVersionId.ToString() == SupportedMvid;
            Content = new NativeContent(); Encounters = new EncounterAdapters(this); Network = new NetworkBridge(this);
            Run.onRunStartGlobal += RunStarted; Run.onRunDestroyGlobal += RunDestroyed; Run.onServerGameOver += GameOver;
            RoR2Application.onLoad += Loaded; LocalUserManager.onUserSignOut += SignedOut; LocalUserManager.onUserSignIn += SignedIn;
            SkinPreferences.Install();
            BeyondMastery.UI.NativeUI.Install();
            if (supported) Encounters.Install(); else Warn("Unknown RoR2 module: encounter adapters disabled. Ledger and UI remain available.");
            // The ProperSave bridge is installed only when that exact version is present. A newer
            // or older ProperSave leaves run checkpoints off, and Uninstall is then skipped
            // because properSaveInstalled stays false.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.KingEnderBrine.ProperSave", out var ps) && ps.Metadata.Version.ToString() == "3.0.7") { ProperSaveBridge.Install(this); properSaveInstalled = true; }
        }
        private void Loaded()
        {
            NativeContent.ResolveRoster();
            foreach (var l in LocalUserManager.readOnlyLocalUsersList) { var led = GetLedger(l); if (led != null) Restore(l, led); }
            WriteDiagnostics();
        }
        private void SignedOut(LocalUser u) { profiles.Remove(u); }
        private void SignedIn(LocalUser u) { var led = GetLedger(u); if (led != null) Restore(u, led); }
        internal Ledger GetLedger(LocalUser user)
        {
            if (user?.userProfile == null) return null;
            try {
                var key = ProfileKeyFor(user); if (key == null) return null;
                // A new ledger is restored into the profile as soon as it is first opened. Callers
                // that then call Restore themselves apply the same grants twice, which Project
                // tolerates because it checks HasAchievement and HasUnlockable first.
                if (!ledgers.TryGetValue(key, out var ledger)) { ledger = new Ledger(root.Value, key); ledgers.Add(key, ledger); Restore(user, ledger); }
                return ledger;
            } catch (Exception ex) { Warn("Progress not saved: " + ex.GetType().Name + " " + ex.Message); return null; }
        }
        /// <summary>
        /// Only the host holds the authoritative RunState. Clients read the state the network
        /// bridge received for their profile key.
        /// </summary>
        internal RunState ViewRun(LocalUser user) => NetworkServer.active ? Current : Network.View(ProfileKeyFor(user));
        internal string ProfileKeyFor(LocalUser user)
        {
            try {
                if (user?.userProfile == null || string.IsNullOrWhiteSpace(user.userProfile.fileName)) return null;
                // The key is cached per LocalUser until sign-out. A later change to the offline
                // setting or account does not alter it for a signed-in user.
                if (profiles.TryGetValue(user, out var key)) return key;
                var account = offline.Value ? OfflineIdentity.LoadOrCreate(root.Value) : AccountIdentity.Resolve();
                if (account == null) { Status = "Account identity unavailable. Offline play can use Storage.UseOfflineIdentity."; return null; }
                key = Ledger.ProfileKey(account, user.userProfile.fileName); profiles[user] = key; return key;
            } catch (Exception ex) { Warn("Profile identity unavailable: " + ex.Message); return null; }
        }
        internal string Player(NetworkUser user)
        {
            // Local splitscreen users resolve to their own profile key. Any other network user
            // gets a key from the network bridge.
            var owner = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(l => l.currentNetworkUser == user);
            return owner != null ? ProfileKeyFor(owner) : Network.PlayerKey(user);
        }
        internal void BindPlayers()
        {
            if (Current == null) return;
            foreach (var u in NetworkUser.readOnlyInstancesList) if (u.isParticipating && u.master && u.master.teamIndex == TeamIndex.Player) {
                string p = Player(u); var s = API.BeyondMasteryAPI.Resolve(u.GetSurvivorPreference());
                if (p != null && s != null) Current.Bind(p, s.Key);
            }
        }
        private void RunStarted(Run run)
        {
            if (!NetworkServer.active) { Current = null; Status = "Waiting for negotiated host evidence; no guessed awards"; return; }
            // DifficultyIndex.Hard is recorded as "Monsoon". Other values use their enum name, and
            // an undefined value becomes "Unsupported".
            Current = new RunState { Difficulty = run.selectedDifficulty == DifficultyIndex.Hard ? "Monsoon" : Enum.GetName(typeof(DifficultyIndex), run.selectedDifficulty) ?? "Unsupported", Mode = run.GetType().Name, Context = RunContext(run) }; BindPlayers();
            Status = supported ? "Authoritative encounter tracking active" : "Unsupported game build; tracking disabled";
        }
        private static string[] RunContext(Run run)
        {
            // The context lists every loaded plugin, enabled artifact, expansion state and game
            // module id. It is sorted so the same setup always yields the same array.
            var details = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => "mod:" + p.Metadata.GUID + "@" + p.Metadata.Version).ToList();
            for (int i = 0; i < ArtifactCatalog.artifactCount; i++) { var a = ArtifactCatalog.GetArtifactDef((ArtifactIndex)i); if (a && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(a)) details.Add("artifact:" + a.cachedName); }
            foreach (var expansion in ExpansionManagement.ExpansionCatalog.expansionDefs) if (expansion) details.Add("expansion:" + expansion.name + "=" + run.IsExpansionEnabled(expansion));
            details.Add("game-module:" + typeof(Run).Module.ModuleVersionId.ToString());
            return details.OrderBy(x => x).ToArray();
        }
        private void RunDestroyed(Run run) { Current = null; Encounters.Clear(); }
        private void GameOver(Run run, GameEndingDef ending) { if (Current == null) return; foreach (var g in Current.Finish(ending && ending.isWin)) Commit(g); Network.BroadcastState(); }
        internal void Resolve(Evidence evidence) { if (Current == null) return; foreach (var g in Current.Resolve(evidence)) Commit(g); Network.BroadcastState(); }
        /// <summary>
        /// Returns true once the grant is stored locally or queued to a remote player. Otherwise it
        /// keeps the grant in pending for retry, capped at 512 entries and de-duplicated.
        /// </summary>
        internal bool Commit(Grant grant)
        {
            var user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => ProfileKeyFor(u) == grant.Player);
            // No local user owns this key, so the host tries to queue the grant over the network.
            // If that fails it holds the grant. De-duplication here includes the run, so the same
            // id from a different run is kept separately.
            if (user == null) { try { if (NetworkServer.active && Network.Queue(grant)) return true; } catch (Exception ex) { Warn("Remote progress not saved: " + ex.Message); } if (!pending.Any(g => g.Player == grant.Player && g.Id == grant.Id && g.Run == grant.Run) && pending.Count < 512) pending.Add(grant); return false; }
            var l = GetLedger(user);
            // Celebration only happens when the grant is newly earned and its celebration has not
            // been claimed yet. A replayed grant therefore projects silently.
            try { if (l == null) throw new IOException("Ledger unavailable"); bool celebrate = l.Earn(grant) && l.ClaimCelebration(grant.Id); Project(user, grant, celebrate); API.BeyondMasteryAPI.Earned(grant.Player, grant.Entitlement); return true; }
            catch (Exception ex) { if (!pending.Any(g => g.Player == grant.Player && g.Id == grant.Id) && pending.Count < 512) pending.Add(grant); Warn("Progress not saved; pending retry: " + ex.Message); return false; }
        }
        private void Update()
        {
            Network?.Tick();
            // Retries run at most once every 10 unscaled seconds. Each pass drains the list first,
            // so grants that fail again are re-added by Commit rather than duplicated.
            if (UnityEngine.Time.unscaledTime < nextRetry) return; nextRetry = UnityEngine.Time.unscaledTime + 10;
            var items = pending.ToArray(); pending.Clear(); foreach (var g in items) Commit(g);
        }
        private void Project(LocalUser user, Grant g, bool celebrate)
        {
            var ach = AchievementManager.GetAchievementDef(g.Id); var item = UnlockableCatalog.GetUnlockableDef(g.Entitlement);
            // A grant is only projected when its achievement, its unlockable and this mod's
            // content all agree on the entitlement. Anything else is skipped without error.
            if (ach == null || !item || ach.unlockableRewardIdentifier != g.Entitlement || !Content.Unlockables.ContainsKey(g.Entitlement)) return;
            bool old = ach.silent;
            // The silent flag is flipped temporarily to suppress the popup for restored or
            // replayed grants. The finally block puts it back even if granting throws.
            try { ach.silent = !celebrate; if (!user.userProfile.HasAchievement(g.Id)) user.userProfile.AddAchievement(g.Id, false); if (!user.userProfile.HasUnlockable(item)) user.userProfile.GrantUnlockable(item); }
            finally { ach.silent = old; }
        }
        private void Restore(LocalUser user, Ledger ledger)
        {
            // Only grants whose id has this achievement prefix are projected into the profile.
            // Other ledger entries are left as data.
            foreach (var g in ledger.State.Grants.Values.Where(g => g.Id.StartsWith("BeyondMastery.achievement.")))
                Project(user, g, false);
            SkinPreferences.Reconcile(user, ledger);
        }
        /// <summary>
        /// A repeated message is neither logged nor re-set, so per-frame failures do not flood the
        /// log.
        /// </summary>
        internal void Warn(string message) { if (Status == message) return; Status = message; Logger.LogWarning(message); }
        private void WriteDiagnostics()
        {
            Logger.LogInfo("Beyond Mastery storage: " + Path.GetFullPath(root.Value)); Logger.LogInfo("RoR2 MVID: " + typeof(Run).Module.ModuleVersionId.ToString());
            foreach (var p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values) Logger.LogInfo("Plugin " + p.Metadata.GUID + " " + p.Metadata.Version);
        }
        [RoR2.ConCommand(commandName = "bm_status", helpText = "Show Beyond Mastery status and durable storage path.")] private static void StatusCommand(ConCommandArgs args) => UnityEngine.Debug.Log(Instance.Status + "\n" + Path.GetFullPath(Instance.root.Value) + "\nProfile: " + Instance.ProfileKeyFor(args.GetSenderLocalUser()));
        [RoR2.ConCommand(commandName = "bm_export", helpText = "bm_export <new absolute file path>; exports current local profile.")] private static void Export(ConCommandArgs args) { var l = Instance.GetLedger(args.GetSenderLocalUser()) ?? throw new InvalidOperationException("No profile"); l.Export(args.GetArgString(0)); }
        [RoR2.ConCommand(commandName = "bm_import", helpText = "bm_import <file>; merge only same profile and reset generation, silently.")] private static void Import(ConCommandArgs args) { var l = Instance.GetLedger(args.GetSenderLocalUser()) ?? throw new InvalidOperationException("No profile"); l.Import(args.GetArgString(0)); Instance.Restore(args.GetSenderLocalUser(), l); }
        [RoR2.ConCommand(commandName = "bm_export_pending", helpText = "bm_export_pending <new absolute file path>; export unsaved grants for recovery. This is not a committed ledger.")] private static void ExportPending(ConCommandArgs args) { var key = Instance.ProfileKeyFor(args.GetSenderLocalUser()); var bytes = Codec.Encode(Instance.pending.Where(g => g.Player == key).ToArray()); using (var stream = new FileStream(args.GetArgString(0), FileMode.CreateNew, FileAccess.Write)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); } }
        /// <summary>
        /// Reset requires the exact profile hash shown by bm_status plus the word CONFIRM. Grants
        /// are captured before the ledger reset so their achievements and unlockables can still be
        /// revoked afterwards.
        /// </summary>
        [RoR2.ConCommand(commandName = "bm_reset", helpText = "bm_reset <profile hash> CONFIRM; relocks only this profile's Beyond Mastery grants with a durable reset generation.")] private static void Reset(ConCommandArgs args)
        { var user = args.GetSenderLocalUser(); var ledger = Instance.GetLedger(user); if (ledger == null || args.GetArgString(0) != ledger.State.Profile || args.GetArgString(1) != "CONFIRM") throw new InvalidOperationException("Use bm_status and confirm the exact profile hash"); var grants = ledger.State.Grants.Values.ToArray(); ledger.Reset("RESET " + ledger.State.Profile); foreach (var g in grants) if (g.Id == Catalogue.Achievement(g.Survivor, g.Challenge)) { user.userProfile.RevokeAchievement(g.Id); var i = UnlockableCatalog.GetUnlockableDef(g.Entitlement); if (i) user.userProfile.RevokeUnlockable(i); } user.userProfile.RequestEventualSave(); }
        private void OnDestroy() { Run.onRunStartGlobal -= RunStarted; Run.onRunDestroyGlobal -= RunDestroyed; Run.onServerGameOver -= GameOver; RoR2Application.onLoad -= Loaded; LocalUserManager.onUserSignOut -= SignedOut; LocalUserManager.onUserSignIn -= SignedIn; SkinPreferences.Uninstall(); Network?.Dispose(); Encounters?.Dispose(); Content?.Dispose(); BeyondMastery.UI.NativeUI.Uninstall(); if (properSaveInstalled) ProperSaveBridge.Uninstall(); foreach (var l in ledgers.Values) l.Dispose(); profiles.Clear(); Instance = null; }
    }

    internal static class AccountIdentity
    {
        public static string Resolve()
        {
            var client = Client.Instance;
            // A Steam id of zero means no signed-in Steam client. In that case the id falls back
            // to the first local network user with a valid platform id, and null is returned when
            // none exists.
            if (client != null && client.SteamId != 0) return "steam:" + client.SteamId;
            var user = LocalUserManager.readOnlyLocalUsersList.Select(u => u.currentNetworkUser).FirstOrDefault(u => u && u.id.HasValidValue());
            return user ? "platform:" + user.id.value + ":" + user.id.strValue : null;
        }
    }
}
