/*
 * Observes major boss fights on the server and turns a correctly ordered, fully finished fight
 * into completion evidence. Hooks on state-machine transitions, scripted combat encounter starts
 * and the void gauntlet's outro portal feed per-challenge observers. Each observer opens an Active
 * record when its opening phase appears, adds phases and living players while the fight runs, and
 * calls Complete on the exact closing transition, which sends Evidence to the plugin. Any
 * exception inside an observer disables only that challenge key and logs the error. A scene change
 * or Dispose drops every open record without resolving it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Reflection;
using BeyondMastery.Core;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace BeyondMastery.Game;

/// <summary>
/// One instance owns every hook and record, and all observation runs only while CanObserve holds.
/// </summary>
internal sealed class EncounterAdapters : IDisposable
{
    private readonly Plugin plugin;
    /// <summary>
    /// Each flag records that one group of hooks was attached, so Dispose detaches only those.
    /// </summary>
    private bool stateHook, scriptedHook, voidHooks, lifecycleHooks;
    /// <summary>
    /// Unscaled time before which Sample will not enroll again. BodyStart resets it to zero to
    /// force an immediate pass.
    /// </summary>
    private float nextEnrollment;
    private const string Brother = "EntityStates.Missions.BrotherEncounter.";
    private const string Prov = "EntityStates.Missions.ProvidenceBossEncounter.";
    private const string Harvester = "EntityStates.Missions.ChampRush.";
    private const string Wing = "EntityStates.SolusWing2.";
    private const string Heart = "EntityStates.SolusHeart.";
    private const string Scav = "EntityStates.Missions.LunarScavengerEncounter.";
    /// <summary>
    /// Maps a state-type namespace prefix to its challenge key. SetState takes the first prefix
    /// that the incoming state's full name starts with, using ordinal comparison.
    /// </summary>
    private static readonly Dictionary<string, string> stateFamilies = new(StringComparer.Ordinal)
    {
        [Brother] = "mithrix_karma8",
        [Prov] = "echo_of_providence",
        [Harvester] = "anima_harvester",
        [Wing] = "solus_wing",
        [Heart] = "collective",
        [Scav] = "twisted_scavenger"
    };
    /// <summary>
    /// One in-progress fight. Machine is the instance ID of the driving state machine, or of the
    /// controller for voidling. Once Valid turns false, Complete refuses the record.
    /// </summary>
    private sealed class Active
    {
        public string Key, Id, Scene, Timeline, LastPhase;
        public RunState Run;
        public int Machine;
        public int Karma;
        public CombatSquad Squad;
        public Action Defeated;
        public HashSet<string> Phases = new(StringComparer.Ordinal), Players = new(StringComparer.Ordinal);
        public bool Valid = true;
    }
    /// <summary>
    /// Challenge keys whose observers are running. A key leaves this set only through Disable or
    /// Dispose.
    /// </summary>
    private readonly HashSet<string> enabled = new(StringComparer.Ordinal);
    /// <summary>
    /// Last error per disabled key, formatted as type name plus message. Diagnostics reports it.
    /// </summary>
    private readonly Dictionary<string, string> failures = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds the exact delegate attached to each squad's onMemberDiscovered, so Clear can detach it
    /// and ScriptedBegin subscribes at most once per squad.
    /// </summary>
    private readonly Dictionary<CombatSquad, Action<CharacterMaster>> scavengerSpawns = new();
    /// <summary>
    /// Keyed by challenge key, so each challenge has at most one open fight. Start returns the
    /// existing record instead of replacing it.
    /// </summary>
    private readonly Dictionary<string, Active> active = new();
    public EncounterAdapters(Plugin plugin) { this.plugin = plugin; }
    internal bool Available(string key) => enabled.Contains(key);
    internal string Diagnostics => string.Join("\n", failures.Select(p => p.Key + ": " + p.Value));
    /// <summary>
    /// True only on the server, with a current run that has not ended.
    /// </summary>
    private bool CanObserve => NetworkServer.active && plugin.Current is { Ended: false };
    /// <summary>
    /// Checks every contract but false_son (MeridianObserver owns it) against the game's assembly;
    /// a key whose members are missing is disabled with its failure stored. Then attaches the hooks
    /// that Dispose detaches. A hook that cannot attach disables the keys that depend on it, so
    /// this never throws.
    /// </summary>
    public void Install()
    {
        foreach (var key in EncounterContracts.All.Keys.Where(k => k != "false_son"))
            try { EncounterContracts.Require(key, typeof(Run).Assembly.GetType); enabled.Add(key); }
            catch (Exception error) { Disable(key, error); }
        try { On.RoR2.EntityStateMachine.SetState += SetState; stateHook = true; }
        catch (Exception error) { foreach (var key in stateFamilies.Values) Disable(key, error); }
        try { InstallScripted(); } catch (Exception error) { Disable("twisted_scavenger", error); Disable("voidling", error); }
        try { InstallVoidling(); } catch (Exception error) { Disable("voidling", error); }
        CharacterBody.onBodyStartGlobal += BodyStart; UnityEngine.SceneManagement.SceneManager.activeSceneChanged += SceneChanged; lifecycleHooks = true;
    }
    /// <summary>
    /// Kept out of line, so a missing hook target fails when this method is JIT-compiled on call,
    /// where the caller can catch it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void InstallScripted() { On.RoR2.ScriptedCombatEncounter.BeginEncounter += ScriptedBegin; scriptedHook = true; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void InstallVoidling() { On.RoR2.VoidRaidGauntletController.SpawnOutroPortal += VoidEnd; voidHooks = true; }
    /// <summary>
    /// Removes the key from enabled first, so later checks treat the observer as off. It then
    /// detaches squad watching, drops the open record, stores the error and warns.
    /// </summary>
    private void Disable(string key, Exception error)
    {
        enabled.Remove(key);
        if (active.TryGetValue(key, out var a)) Unwatch(a);
        active.Remove(key);
        failures[key] = error.GetType().Name + " " + error.Message;
        plugin.Warn("Encounter observer unavailable (" + key + "): " + failures[key]);
    }
    /// <summary>
    /// Unity's bool test is false for a destroyed squad, so the handler is detached only from live
    /// squads.
    /// </summary>
    private static void Unwatch(Active a) { if (a.Squad && a.Defeated != null) a.Squad.onDefeatedServer -= a.Defeated; }
    /// <summary>
    /// Abandons every open fight without producing evidence. Enabled keys and stored failures are
    /// kept.
    /// </summary>
    public void Clear()
    {
        foreach (var a in active.Values) Unwatch(a);
        active.Clear();
        // Destroyed squads are skipped, but the whole map is still emptied.
        foreach (var p in scavengerSpawns) if (p.Key) p.Key.onMemberDiscovered -= p.Value;
        scavengerSpawns.Clear();
    }
    /// <summary>
    /// Any active-scene change abandons all fights, so a fight can only complete in the scene where
    /// it began.
    /// </summary>
    private void SceneChanged(UnityEngine.SceneManagement.Scene oldScene, UnityEngine.SceneManagement.Scene newScene) => Clear();
    /// <summary>
    /// Returns the first record in dictionary order. When several fights are open, which one is
    /// returned is not specified.
    /// </summary>
    internal string ActiveChallenge => active.Values.FirstOrDefault()?.Key;
    internal bool HarvesterSecondPhase => active.TryGetValue("anima_harvester", out var a) && a.Phases.Contains("EntityStates.Missions.ChampRush.ReaperFightSecondPhase");
    /// <summary>
    /// A null state yields an empty string, so every prefix test simply fails.
    /// </summary>
    private static string Name(EntityState state) => state?.GetType().FullName ?? "";
    /// <summary>
    /// Walks up the type chain, one declared level at a time, so private fields of base classes are
    /// also found. It throws when no level has the field, and callers turn that exception into
    /// Disable.
    /// </summary>
    private static object Field(object owner, string name)
    {
        for (var type = owner?.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field != null) return field.GetValue(owner);
        }
        throw new MissingFieldException(owner?.GetType().FullName, name);
    }
    /// <summary>
    /// Returns the type of the state that the phase has queued in its nextState property, or null
    /// when nothing is queued. It throws when the property itself does not exist.
    /// </summary>
    private static Type Expected(EntityState state)
    {
        var property = state.GetType().GetProperty("nextState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? throw new MissingMemberException(state.GetType().FullName, "nextState");
        return (property.GetValue(state) as EntityState)?.GetType();
    }
    private void BodyStart(CharacterBody body)
    {
        if (!CanObserve || !body) return;
        nextEnrollment = 0;
        Sample();
    }
    /// <summary>
    /// Runs at most once per half second of unscaled time. In limbo it looks for an unstarted
    /// twisted scavenger fight, then enrolls players for every open fight.
    /// </summary>
    internal void Sample()
    {
        if (!CanObserve || Time.unscaledTime < nextEnrollment) return;
        nextEnrollment = Time.unscaledTime + 0.5f;
        if (Available("twisted_scavenger") && !active.ContainsKey("twisted_scavenger")
            && SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName == "limbo")
        {
            try { foreach (var encounter in UnityEngine.Object.FindObjectsOfType<ScriptedCombatEncounter>()) RecordScavenger(encounter); }
            catch (Exception error) { Disable("twisted_scavenger", error); }
        }
        // Iterates over a copy, because Disable removes entries from active during the loop.
        foreach (var encounter in active.Values.ToArray())
            try { Enroll(encounter); }
            catch (Exception error) { Disable(encounter.Key, error); }
    }
    /// <summary>
    /// Acts only while the run and base scene still match those captured at Start. Players are
    /// added at every sampled moment and never removed, so anyone alive at any sample counts, even
    /// after a later death.
    /// </summary>
    private void Enroll(Active encounter)
    {
        if (encounter.Run != plugin.Current || encounter.Scene != SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName) return;
        plugin.BindPlayers();
        foreach (var user in NetworkUser.readOnlyInstancesList)
            if (user.isParticipating && user.master && user.master.teamIndex == TeamIndex.Player)
            {
                var body = user.master.GetBody();
                // Users whose identifier comes back null from plugin.Player are skipped, and the
                // set ignores duplicates.
                if (body && body.healthComponent && body.healthComponent.alive) { var player = plugin.Player(user); if (player != null) encounter.Players.Add(player); }
            }
    }
    /// <summary>
    /// Idempotent per key: an existing record is returned unchanged. Run, timeline and scene are
    /// captured now, and karma is read only for mithrix_karma8.
    /// </summary>
    private Active Start(string key, EntityStateMachine machine, string phase, int controllerId = 0)
    {
        if (active.TryGetValue(key, out var existing)) return existing;
        // When machine is null, as for voidling, Machine takes controllerId instead.
        var e = new Active { Key = key, Id = Guid.NewGuid().ToString("N"), Machine = machine ? machine.GetInstanceID() : controllerId, Scene = SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName ?? "", Run = plugin.Current, Timeline = plugin.Current.Timeline, Karma = key == "mithrix_karma8" ? ReadKarma() : 0 };
        e.LastPhase = phase; e.Phases.Add(phase);
        active.Add(key, e);
        Enroll(e);
        plugin.Trace("Encounter began: " + key + " on " + plugin.Current.Difficulty);
        return e;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private static int ReadKarma() => KarmaManager.instance && KarmaManager.instance.IsKarmaEnabled() ? KarmaManager.instance.GetEffectiveKarma() : 0;
    /// <summary>
    /// Does nothing if the record is missing or invalid, if observation has stopped, or if the run
    /// or its Timeline changed since Start. A refused record stays in active until Clear.
    /// </summary>
    private void Complete(string key, string resolution)
    {
        if (!active.TryGetValue(key, out var e) || !e.Valid || !CanObserve || e.Run != plugin.Current || e.Timeline != plugin.Current.Timeline) return;
        Unwatch(e);
        active.Remove(key);
        // Adapter embeds the game module's version ID, which ties the evidence to the exact game
        // build. Utc uses the round-trip "o" format.
        plugin.Resolve(new Evidence { Encounter = e.Id, Challenge = key, Run = e.Run.Id, Timeline = e.Timeline, Scene = e.Scene, Karma = e.Karma, Adapter = "ror2." + key + ".v2." + typeof(Run).Module.ModuleVersionId, Resolution = resolution, Complete = true, Phases = e.Phases.OrderBy(x => x).ToArray(), Participants = e.Players.ToArray(), Utc = DateTime.UtcNow.ToString("o") });
    }
    /// <summary>
    /// Everything about the old state is read before orig runs, because afterwards the machine
    /// holds only the new state.
    /// </summary>
    private void SetState(On.RoR2.EntityStateMachine.orig_SetState orig, EntityStateMachine self, EntityState next)
    {
        var before = self.state; var b = Name(before); var a = Name(next);
        // If no prefix matches, the default pair's Value is null and nothing further is observed.
        var key = stateFamilies.FirstOrDefault(p => a.StartsWith(p.Key, StringComparison.Ordinal)).Value;
        Type expected = null;
        var finished = false;
        var harvesterResolved = false;
        // The harvester squad check is taken before orig, so it reflects the squad at the moment
        // the second phase ends.
        if (CanObserve && key == "anima_harvester" && Available(key) && b == "EntityStates.Missions.ChampRush.ReaperFightSecondPhase" && a == "EntityStates.Missions.ChampRush.Aftermath")
            try { harvesterResolved = HarvesterResolved(); } catch (Exception error) { Disable(key, error); }
        // The old state's queued nextState and its finishedServer flag are read only when leaving
        // a Brother or Providence Phase state.
        if (CanObserve && key != null && Available(key) && (b.StartsWith("EntityStates.Missions.BrotherEncounter.Phase", StringComparison.Ordinal) || b.StartsWith("EntityStates.Missions.ProvidenceBossEncounter.Phase", StringComparison.Ordinal)))
            try { expected = Expected(before); finished = (Field(before, "finishedServer") as bool?) ?? false; } catch (Exception error) { Disable(key, error); }
        orig(self, next);
        // Skips observation when orig did not leave next as the current state, for example when
        // the transition was replaced.
        if (!CanObserve || key == null || !Available(key) || self.state != next) return;
        try
        {
            switch (key)
            {
                case "mithrix_karma8": ObserveMithrix(self, b, a, expected, finished); break;
                case "echo_of_providence": ObserveProvidence(self, b, a, expected, finished); break;
                case "anima_harvester": ObserveHarvester(self, b, a, harvesterResolved); break;
                case "solus_wing": ObserveWing(self, b, a); break;
                case "collective": ObserveHeart(self, a); break;
                case "twisted_scavenger": ObserveScavenger(self, b, a); break;
            }
        }
        catch (Exception error) { Disable(key, error); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private void ObserveMithrix(EntityStateMachine self, string before, string after, Type expected, bool finished)
    {
        // Mithrix is observed only in the moon2 scene.
        if (SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName != "moon2") return;
        ObservePhased("mithrix_karma8", Brother, self, before, after, expected, finished);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private void ObserveProvidence(EntityStateMachine self, string before, string after, Type expected, bool finished)
    {
        // Providence is observed only on machines that carry a ProvidenceEncounterController.
        if (!self.GetComponent<ProvidenceEncounterController>()) return;
        ObservePhased("echo_of_providence", Prov, self, before, after, expected, finished);
    }
    /// <summary>
    /// Entering Phase1 starts the record. Every later transition must begin from LastPhase, and
    /// leaving a Phase state needs the queued next type plus finishedServer true. Example: Phase1,
    /// Phase2, Phase3, Phase4, BossDeath, then EncounterFinished completes the fight, but if Phase2
    /// moves to a state other than its nextState, Valid turns false and Complete refuses.
    /// </summary>
    private void ObservePhased(string key, string prefix, EntityStateMachine self, string before, string after, Type expected, bool finished)
    {
        // Re-entering Phase1 while a record is open returns without touching LastPhase.
        if (after == prefix + "Phase1") { Start(key, self, after); return; }
        if (!active.TryGetValue(key, out var e) || e.Machine != self.GetInstanceID()) return;
        if (before != e.LastPhase) e.Valid = false;
        if (before.StartsWith(prefix + "Phase", StringComparison.Ordinal) && (expected != self.state.GetType() || !finished)) e.Valid = false;
        e.LastPhase = after; e.Phases.Add(after);
        if (after == prefix + "EncounterFinished" && before == prefix + "BossDeath") Complete(key, after);
    }
    /// <summary>
    /// True only when the second-phase squad exists and has no members left.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private static bool HarvesterResolved()
    {
        var controller = ChampRushMissionController.instance;
        return controller && controller.reaperSecondPhase && controller.reaperSecondPhase.combatSquad && controller.reaperSecondPhase.combatSquad.memberCount == 0;
    }
    /// <summary>
    /// Starts at ReaperFight and records every following state. It completes on
    /// ReaperFightSecondPhase to Aftermath, but only if ReaperFight and ReaperSpawnSecondPhase were
    /// both seen and the squad was already empty.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void ObserveHarvester(EntityStateMachine self, string before, string after, bool resolved)
    {
        if (!ChampRushMissionController.instance) return;
        if (after == "EntityStates.Missions.ChampRush.ReaperFight") Start("anima_harvester", self, after);
        if (!active.TryGetValue("anima_harvester", out var e) || e.Machine != self.GetInstanceID()) return;
        e.Phases.Add(after);
        if (after == "EntityStates.Missions.ChampRush.Aftermath" && before == "EntityStates.Missions.ChampRush.ReaperFightSecondPhase"
            && e.Phases.Contains("EntityStates.Missions.ChampRush.ReaperFight")
            && e.Phases.Contains("EntityStates.Missions.ChampRush.ReaperSpawnSecondPhase") && resolved) Complete("anima_harvester", after);
        // A failed rush drops the record, so the next ReaperFight starts a fresh one.
        if (after == "EntityStates.Missions.ChampRush.FailChampRush") active.Remove("anima_harvester");
    }
    /// <summary>
    /// Watches only the phase state machine of the singleton haunt references. Completion needs
    /// Mission2Fight and Mission3Darkness seen, then Mission4Desperation to Mission5Death.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void ObserveWing(EntityStateMachine self, string before, string after)
    {
        var haunt = SolutionalHauntReferences.singletonInstance;
        if (!haunt || haunt.phaseStateMachine != self) return;
        if (after == "EntityStates.SolusWing2.Mission1Tunnel") Start("solus_wing", self, after);
        if (!active.TryGetValue("solus_wing", out var e) || e.Machine != self.GetInstanceID()) return;
        e.Phases.Add(after);
        if (after == "EntityStates.SolusWing2.Mission5Death" && before == "EntityStates.SolusWing2.Mission4Desperation"
            && e.Phases.Contains("EntityStates.SolusWing2.Mission2Fight") && e.Phases.Contains("EntityStates.SolusWing2.Mission3Darkness")) Complete("solus_wing", after);
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private void ObserveHeart(EntityStateMachine self, string after)
    {
        var mission = UnityEngine.Object.FindObjectOfType<SolusWebMissionController>();
        if (!mission) return;
        // The record starts only when the mission's own phase machine enters Mission0, and only
        // that machine adds phases.
        if (Field(mission, "phaseStateMachine") as EntityStateMachine == self && after == "EntityStates.SolusHeart.Phase0.Mission0") Start("collective", self, after);
        if (!active.TryGetValue("collective", out var e)) return;
        if (Field(mission, "phaseStateMachine") as EntityStateMachine == self) e.Phases.Add(after);
        // The finale states arrive on the offering master's body machine, and they count only
        // after MissionCompleted has been seen on the phase machine.
        if (mission.offeringMaster && self.gameObject == mission.offeringMaster.GetBodyObject() && e.Phases.Contains("EntityStates.SolusHeart.Death.MissionCompleted"))
        {
            string resolution = after == "EntityStates.SolusHeart.Death.SolusHeartFinaleSequence+OfferingAccepted" ? "collective_accept"
                : after == "EntityStates.SolusHeart.Death.SolusHeartFinaleSequence+Death" ? "collective_reject" : null;
            // The record is re-keyed to the chosen outcome before Complete, so the evidence names
            // collective_accept or collective_reject.
            if (resolution != null)
            {
                active.Remove("collective");
                e.Key = resolution;
                e.Phases.Add(after);
                active[resolution] = e;
                Complete(resolution, after);
            }
        }
    }
    /// <summary>
    /// Runs only in limbo. Entering WaitForAllMonstersDead re-checks the scripted encounters for a
    /// lunar scavenger, and WaitForAllMonstersDead to FadeOut completes once no Monster-team
    /// members remain.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void ObserveScavenger(EntityStateMachine self, string before, string after)
    {
        if (SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName != "limbo") return;
        if (after == "EntityStates.Missions.LunarScavengerEncounter.WaitForAllMonstersDead")
            if (UnityEngine.Object.FindObjectsOfType<ScriptedCombatEncounter>().Any(c => c.hasSpawnedServer && c.combatSquad && c.combatSquad.readOnlyMembersList.Any(m => m && LunarBody(m.GetBody())))) foreach (var encounter in UnityEngine.Object.FindObjectsOfType<ScriptedCombatEncounter>()) RecordScavenger(encounter);
        if (after == "EntityStates.Missions.LunarScavengerEncounter.FadeOut" && before == "EntityStates.Missions.LunarScavengerEncounter.WaitForAllMonstersDead"
            && active.TryGetValue("twisted_scavenger", out var e) && e.Machine == self.GetInstanceID() && TeamComponent.GetTeamMembers(TeamIndex.Monster).Count == 0)
            Complete("twisted_scavenger", after);
    }
    private static bool LunarBody(CharacterBody body) => body && new[] { "ScavLunar1Body", "ScavLunar2Body", "ScavLunar3Body", "ScavLunar4Body" }.Contains(BodyCatalog.GetBodyName(body.bodyIndex));
    /// <summary>
    /// Before orig, subscribes one discovery handler per squad in limbo, so members found while
    /// spawning trigger recording. After orig, a spawned encounter is offered to both the scavenger
    /// and voidling recorders, each guarded on its own.
    /// </summary>
    private void ScriptedBegin(On.RoR2.ScriptedCombatEncounter.orig_BeginEncounter orig, ScriptedCombatEncounter self)
    {
        if (CanObserve && Available("twisted_scavenger") && SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName == "limbo"
            && self.combatSquad && !scavengerSpawns.ContainsKey(self.combatSquad))
        {
            Action<CharacterMaster> observe = _ =>
            {
                try { RecordScavenger(self); }
                catch (Exception error) { Disable("twisted_scavenger", error); }
            };
            scavengerSpawns.Add(self.combatSquad, observe);
            self.combatSquad.onMemberDiscovered += observe;
        }
        orig(self);
        if (!CanObserve || !self.hasSpawnedServer) return;
        if (Available("twisted_scavenger")) try { RecordScavenger(self); } catch (Exception error) { Disable("twisted_scavenger", error); }
        if (Available("voidling")) try { RecordVoidling(self); } catch (Exception error) { Disable("voidling", error); }
    }
    /// <summary>
    /// Needs a squad that holds a lunar scavenger and a state machine already in a
    /// LunarScavengerEncounter state. Without both it returns, and a later Sample or discovery
    /// retries.
    /// </summary>
    private void RecordScavenger(ScriptedCombatEncounter encounter)
    {
        if (SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName != "limbo" || !encounter.combatSquad
            || !encounter.combatSquad.readOnlyMembersList.Any(m => m && LunarBody(m.GetBody()))) return;
        // Catalog spawns may precede LunarScavengerEncounter construction; attach once its state exists.
        var machine = UnityEngine.Object.FindObjectsOfType<EntityStateMachine>().FirstOrDefault(m => Name(m.state).StartsWith(Scav, StringComparison.Ordinal));
        if (!machine) return;
        // Only the first squad attached to a record is watched. Later encounters return here.
        var proof = Start("twisted_scavenger", machine, Name(machine.state)); if (proof.Squad) return;
        proof.Squad = encounter.combatSquad;
        // Completes when the watched squad reports defeat on the server, but only if it is still
        // alive, empty, and the scene is limbo.
        proof.Defeated = () =>
        {
            try
            {
                if (!CanObserve || SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName != "limbo"
                    || !proof.Squad || proof.Squad.memberCount != 0) return;
                Complete("twisted_scavenger", "ScriptedCombatEncounter.combatSquad.onDefeatedServer");
            }
            catch (Exception error) { Disable("twisted_scavenger", error); }
        };
        proof.Squad.onDefeatedServer += proof.Defeated;
    }
    /// <summary>
    /// Finds the encounter's position in the controller's phaseEncounters array. Index 0 opens the
    /// record under the controller's instance ID, and later indices are added as "phase:N" only to
    /// that controller's record.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)] private void RecordVoidling(ScriptedCombatEncounter encounter)
    {
        var controller = VoidRaidGauntletController.instance; if (!controller) return;
        if (Field(controller, "phaseEncounters") is not ScriptedCombatEncounter[] phases) return;
        var index = Array.IndexOf(phases, encounter); if (index < 0) return;
        if (index == 0) Start("voidling", null, "phase:0", controller.GetInstanceID());
        if (!active.TryGetValue("voidling", out var e) || e.Machine != controller.GetInstanceID()) return;
        e.Phases.Add("phase:" + index);
    }
    /// <summary>
    /// Runs after the outro portal spawns. It completes only if every index was recorded and each
    /// phase squad is alive and empty. Example: with three phases, it needs phase:0, phase:1 and
    /// phase:2 in Phases, and all three squads at zero members.
    /// </summary>
    private void VoidEnd(On.RoR2.VoidRaidGauntletController.orig_SpawnOutroPortal orig, VoidRaidGauntletController self)
    {
        orig(self);
        if (!CanObserve || !Available("voidling")) return;
        try
        {
            if (self != VoidRaidGauntletController.instance || !active.TryGetValue("voidling", out var e) || e.Machine != self.GetInstanceID()) return;
            if (Field(self, "phaseEncounters") is not ScriptedCombatEncounter[] phases || phases.Length == 0) return;
            if (Enumerable.Range(0, phases.Length).All(i => e.Phases.Contains("phase:" + i) && phases[i] && phases[i].combatSquad && phases[i].combatSquad.memberCount == 0))
                Complete("voidling", "VoidRaidGauntletController.SpawnOutroPortal:all-phase-squads-resolved");
        }
        catch (Exception error) { Disable("voidling", error); }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] private void UninstallVoidling() { On.RoR2.VoidRaidGauntletController.SpawnOutroPortal -= VoidEnd; }
    [MethodImpl(MethodImplOptions.NoInlining)] private void UninstallScripted() { On.RoR2.ScriptedCombatEncounter.BeginEncounter -= ScriptedBegin; }
    /// <summary>
    /// Detaches only the hooks that the flags mark as attached, then clears enabled, so Available
    /// is false everywhere before open records are dropped. Stored failures survive.
    /// </summary>
    public void Dispose()
    {
        if (stateHook) On.RoR2.EntityStateMachine.SetState -= SetState;
        if (voidHooks) UninstallVoidling();
        if (scriptedHook) UninstallScripted();
        if (lifecycleHooks) { CharacterBody.onBodyStartGlobal -= BodyStart; UnityEngine.SceneManagement.SceneManager.activeSceneChanged -= SceneChanged; }
        stateHook = voidHooks = scriptedHook = lifecycleHooks = false;
        enabled.Clear();
        Clear();
    }
}
