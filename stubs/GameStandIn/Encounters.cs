// Stand-in for the game's entity states, state machines and boss encounters, with every type, field and
// state that the plug-in's encounter contracts name, and the generated hooks (On.RoR2...) on their methods.
// StandIn.Scenes builds each scene's encounter objects as the game's scenes hold them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public class EntityState
    {
        public EntityStateMachine outer;
    }
    public class BaseState : EntityState { }
}

namespace EntityStates.Missions.BrotherEncounter
{
    public class BrotherEncounterBaseState : BaseState { }
    /// <summary>A fight phase: the server marks it finished and queues the phase that follows.</summary>
    public abstract class BrotherEncounterPhaseBaseState : BrotherEncounterBaseState
    {
        protected bool finishedServer;
        protected abstract EntityState nextState { get; }
    }
    public class Phase1 : BrotherEncounterPhaseBaseState { protected override EntityState nextState => new Phase2(); }
    public class Phase2 : BrotherEncounterPhaseBaseState { protected override EntityState nextState => new Phase3(); }
    public class Phase3 : BrotherEncounterPhaseBaseState { protected override EntityState nextState => new Phase4(); }
    public class Phase4 : BrotherEncounterPhaseBaseState { protected override EntityState nextState => new BossDeath(); }
    public class BossDeath : BrotherEncounterBaseState { }
    public class EncounterFinished : BrotherEncounterBaseState { }
}

namespace EntityStates.Missions.ProvidenceBossEncounter
{
    public class ProvidenceBossEncounterBaseState : BaseState { }
    public abstract class ProvidenceBossEncounterPhaseBaseState : ProvidenceBossEncounterBaseState
    {
        protected bool finishedServer;
        protected abstract EntityState nextState { get; }
    }
    public class Phase1 : ProvidenceBossEncounterPhaseBaseState { protected override EntityState nextState => new Phase2(); }
    public class Phase2 : ProvidenceBossEncounterPhaseBaseState { protected override EntityState nextState => new Phase3(); }
    public class Phase3 : ProvidenceBossEncounterPhaseBaseState { protected override EntityState nextState => new Phase4(); }
    public class Phase4 : ProvidenceBossEncounterPhaseBaseState { protected override EntityState nextState => new BossDeath(); }
    public class BossDeath : ProvidenceBossEncounterBaseState { }
    public class EncounterFinished : ProvidenceBossEncounterBaseState { }
}

namespace EntityStates.Missions.ChampRush
{
    public class ReaperFight : BaseState { }
    public class ReaperSpawnSecondPhase : BaseState { }
    public class ReaperFightSecondPhase : BaseState { }
    public class Aftermath : BaseState { }
    public class FailChampRush : BaseState { }
}

namespace EntityStates.SolusWing2
{
    public class Mission1Tunnel : BaseState { }
    public class Mission2Fight : BaseState { }
    public class Mission3Darkness : BaseState { }
    public class Mission4Desperation : BaseState { }
    public class Mission5Death : BaseState { }
}

namespace EntityStates.SolusHeart.Phase0 { public class Mission0 : BaseState { } }
namespace EntityStates.SolusHeart.Death
{
    public class MissionCompleted : BaseState { }
    public class SolusHeartFinaleSequence : BaseState
    {
        public class OfferingAccepted : SolusHeartFinaleSequence { }
        public class Death : SolusHeartFinaleSequence { }
    }
}

namespace EntityStates.Missions.LunarScavengerEncounter
{
    public class WaitForAllMonstersDead : BaseState { }
    public class FadeOut : BaseState { }
}

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        /// <summary>The namespace of this machine's states, used by the game program to name them.</summary>
        internal string family;
        public EntityStates.EntityState state { get; private set; }
        public void SetState(EntityStates.EntityState newState) => global::On.RoR2.EntityStateMachine.Invoke(Apply, this, newState);
        /// <summary>
        /// SetState here only links the new state to this machine and makes it current; the game's
        /// machine also runs the old state's OnExit and the new one's OnEnter, which this stub's
        /// states do not have.
        /// </summary>
        static void Apply(EntityStateMachine self, EntityStates.EntityState next) { next.outer = self; self.state = next; }
    }

    public sealed class CombatSquad : MonoBehaviour
    {
        readonly List<CharacterMaster> members = new List<CharacterMaster>();
        public event Action<CharacterMaster> onMemberDiscovered;
        public event Action onDefeatedServer;
        public ReadOnlyCollection<CharacterMaster> readOnlyMembersList => members.AsReadOnly();
        public int memberCount => members.Count;
        internal void AddMember(CharacterMaster m) { members.Add(m); onMemberDiscovered?.Invoke(m); }
        /// <summary>A dead member leaves the squad; the last one's death defeats it on the server.</summary>
        internal void KillAll()
        {
            foreach (var m in members.ToList()) { m.Kill(); members.Remove(m); Destroy(m.gameObject); }
            if (NetworkServer.active) onDefeatedServer?.Invoke();
        }
    }

    public sealed class ScriptedCombatEncounter : MonoBehaviour
    {
        public CombatSquad combatSquad;
        /// <summary>Bodies this encounter spawns, by body name, on the monster team.</summary>
        internal string[] spawns = Array.Empty<string>();
        public bool hasSpawnedServer { get; private set; }
        void Awake() => combatSquad = GetComponent<CombatSquad>() ?? gameObject.AddComponent<CombatSquad>();
        public void BeginEncounter() => global::On.RoR2.ScriptedCombatEncounter.Invoke(Begin, this);
        static void Begin(ScriptedCombatEncounter self)
        {
            if (self.hasSpawnedServer || !NetworkServer.active) return;
            self.hasSpawnedServer = true;
            // Each named body is spawned at once for a fresh master on the monster team; the
            // game's encounter spawns from its configured spawn cards at placements the director
            // picks.
            foreach (var name in self.spawns)
            {
                var master = new GameObject(name + "Master", typeof(CharacterMaster)).GetComponent<CharacterMaster>();
                master.teamIndex = TeamIndex.Monster;
                master.SpawnBody(BodyCatalog.FindBodyPrefab(name));
                self.combatSquad.AddMember(master);
            }
        }
    }

    public sealed class VoidRaidGauntletController : MonoBehaviour
    {
        public static VoidRaidGauntletController instance { get; private set; }
        private ScriptedCombatEncounter[] phaseEncounters = Array.Empty<ScriptedCombatEncounter>();
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        internal void SetPhases(ScriptedCombatEncounter[] phases) => phaseEncounters = phases;
        /// <summary>
        /// Opening the outro portal only writes a log line here, after any hooks have run; the
        /// game's method spawns the portal object.
        /// </summary>
        public void SpawnOutroPortal() => global::On.RoR2.VoidRaidGauntletController.Invoke(self => UnityEngine.Debug.Log("The outro portal opens."), this);
    }

    public sealed class ChampRushMissionController : MonoBehaviour
    {
        public static ChampRushMissionController instance { get; private set; }
        public ScriptedCombatEncounter reaperFirstPhase, reaperSecondPhase;
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public sealed class SolutionalHauntReferences : MonoBehaviour
    {
        public static SolutionalHauntReferences singletonInstance;
        public EntityStateMachine phaseStateMachine;
        void OnEnable() => singletonInstance = this;
        void OnDisable() { if (singletonInstance == this) singletonInstance = null; }
    }

    public sealed class SolusWebMissionController : MonoBehaviour
    {
        private EntityStateMachine phaseStateMachine;
        public CharacterMaster offeringMaster;
        internal void Set(EntityStateMachine phases, CharacterMaster offering) { phaseStateMachine = phases; offeringMaster = offering; }
    }

    public sealed class ProvidenceEncounterController : MonoBehaviour { }

    public enum MeridianEventState { None, NewMeridianEventChosen, MeridianEventWaveActive, BossWaveActive, PostEventChest, MeridianEventCleared }

    public sealed class MeridianEventTriggerInteraction : MonoBehaviour
    {
        public static MeridianEventTriggerInteraction instance { get; private set; }
        MeridianEventState meridianEventState;
        /// <summary>
        /// A plain setter here; in the game this Network-prefixed property is the networking
        /// layer's synchronised setter, which also marks the value to be sent to clients.
        /// </summary>
        public MeridianEventState NetworkmeridianEventState { get => meridianEventState; set => meridianEventState = value; }
        void Awake() => instance = this;
        void OnDestroy() { if (instance == this) instance = null; }
        public void HandleNodeGateActivation(MeridianEventState state) => global::On.RoR2.MeridianEventTriggerInteraction.InvokeGate((self, s) => self.meridianEventState = s, this, state);
        public void HandleMeridianEventClearedState() => global::On.RoR2.MeridianEventTriggerInteraction.InvokeCleared(self => self.meridianEventState = MeridianEventState.MeridianEventCleared, this);
    }
}

namespace On.RoR2
{
    public static class EntityStateMachine
    {
        public delegate void orig_SetState(global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newState);
        public delegate void hook_SetState(orig_SetState orig, global::RoR2.EntityStateMachine self, global::EntityStates.EntityState newState);
        static readonly List<hook_SetState> hooks = new List<hook_SetState>();
        public static event hook_SetState SetState { add => hooks.Add(value); remove => hooks.Remove(value); }
        // The last hook added is outermost; each orig runs the next, the innermost is the game's own body.
        internal static void Invoke(orig_SetState body, global::RoR2.EntityStateMachine self, global::EntityStates.EntityState state)
        {
            var chain = body; foreach (var h in hooks.ToArray()) { var next = chain; chain = (s, n) => h(next, s, n); }
            chain(self, state);
        }
    }
    public static class ScriptedCombatEncounter
    {
        public delegate void orig_BeginEncounter(global::RoR2.ScriptedCombatEncounter self);
        public delegate void hook_BeginEncounter(orig_BeginEncounter orig, global::RoR2.ScriptedCombatEncounter self);
        static readonly List<hook_BeginEncounter> hooks = new List<hook_BeginEncounter>();
        public static event hook_BeginEncounter BeginEncounter { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Invoke(orig_BeginEncounter body, global::RoR2.ScriptedCombatEncounter self)
        {
            var chain = body; foreach (var h in hooks.ToArray()) { var next = chain; chain = s => h(next, s); }
            chain(self);
        }
    }
    public static class VoidRaidGauntletController
    {
        public delegate void orig_SpawnOutroPortal(global::RoR2.VoidRaidGauntletController self);
        public delegate void hook_SpawnOutroPortal(orig_SpawnOutroPortal orig, global::RoR2.VoidRaidGauntletController self);
        static readonly List<hook_SpawnOutroPortal> hooks = new List<hook_SpawnOutroPortal>();
        public static event hook_SpawnOutroPortal SpawnOutroPortal { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Invoke(orig_SpawnOutroPortal body, global::RoR2.VoidRaidGauntletController self)
        {
            var chain = body; foreach (var h in hooks.ToArray()) { var next = chain; chain = s => h(next, s); }
            chain(self);
        }
    }
    public static class MeridianEventTriggerInteraction
    {
        public delegate void orig_HandleNodeGateActivation(global::RoR2.MeridianEventTriggerInteraction self, global::RoR2.MeridianEventState state);
        public delegate void hook_HandleNodeGateActivation(orig_HandleNodeGateActivation orig, global::RoR2.MeridianEventTriggerInteraction self, global::RoR2.MeridianEventState state);
        public delegate void orig_HandleMeridianEventClearedState(global::RoR2.MeridianEventTriggerInteraction self);
        public delegate void hook_HandleMeridianEventClearedState(orig_HandleMeridianEventClearedState orig, global::RoR2.MeridianEventTriggerInteraction self);
        static readonly List<hook_HandleNodeGateActivation> gateHooks = new List<hook_HandleNodeGateActivation>();
        static readonly List<hook_HandleMeridianEventClearedState> clearedHooks = new List<hook_HandleMeridianEventClearedState>();
        public static event hook_HandleNodeGateActivation HandleNodeGateActivation { add => gateHooks.Add(value); remove => gateHooks.Remove(value); }
        public static event hook_HandleMeridianEventClearedState HandleMeridianEventClearedState { add => clearedHooks.Add(value); remove => clearedHooks.Remove(value); }
        internal static void InvokeGate(orig_HandleNodeGateActivation body, global::RoR2.MeridianEventTriggerInteraction self, global::RoR2.MeridianEventState state)
        {
            var chain = body; foreach (var h in gateHooks.ToArray()) { var next = chain; chain = (s, st) => h(next, s, st); }
            chain(self, state);
        }
        internal static void InvokeCleared(orig_HandleMeridianEventClearedState body, global::RoR2.MeridianEventTriggerInteraction self)
        {
            var chain = body; foreach (var h in clearedHooks.ToArray()) { var next = chain; chain = s => h(next, s); }
            chain(self);
        }
    }
}

namespace StandIn
{
    /// <summary>Each scene's encounter objects, as the game's scenes hold them.</summary>
    public static class Scenes
    {
        public static void Load(string name)
        {
            SceneCatalog.current = new SceneDef { baseSceneName = name, name = name };
            UnityEngine.SceneManagement.SceneManager.LoadScene(name);
            switch (name)
            {
                case "moon2":
                    Machine("BrotherEncounter", "EntityStates.Missions.BrotherEncounter.");
                    var frog = new GameObject("Frog", typeof(PurchaseInteraction));
                    var purchase = frog.GetComponent<PurchaseInteraction>(); purchase.cost = 1; purchase.costType = CostTypeIndex.LunarCoin;
                    frog.AddComponent<FrogController>().purchaseInteraction = purchase;
                    break;
                case "providence":
                    Machine("ProvidenceEncounter", "EntityStates.Missions.ProvidenceBossEncounter.").gameObject.AddComponent<ProvidenceEncounterController>();
                    break;
                case "champrush":
                    var rush = Machine("ChampRush", "EntityStates.Missions.ChampRush.").gameObject.AddComponent<ChampRushMissionController>();
                    rush.reaperFirstPhase = Encounter("reaper1", "HarvesterBody"); rush.reaperSecondPhase = Encounter("reaper2", "HarvesterBody");
                    break;
                case "solutionalhaunt":
                    var wing = Machine("SolusWing", "EntityStates.SolusWing2.");
                    wing.gameObject.AddComponent<SolutionalHauntReferences>().phaseStateMachine = wing;
                    break;
                case "solusweb":
                    var web = Machine("SolusWeb", "EntityStates.SolusHeart.");
                    var offering = new GameObject("OfferingMaster", typeof(CharacterMaster)).GetComponent<CharacterMaster>();
                    offering.teamIndex = TeamIndex.Neutral;
                    var heart = offering.SpawnBody(BodyCatalog.FindBodyPrefab("SolusHeartBody")).gameObject;
                    var heartMachine = heart.AddComponent<EntityStateMachine>(); heartMachine.customName = "Offering"; heartMachine.family = "EntityStates.SolusHeart.";
                    web.gameObject.AddComponent<SolusWebMissionController>().Set(web, offering);
                    break;
                case "limbo":
                    Machine("LunarScavengerEncounter", "EntityStates.Missions.LunarScavengerEncounter.");
                    Encounter("scavenger", "ScavLunar1Body");
                    break;
                case "voidraid":
                    new GameObject("VoidRaidGauntlet", typeof(VoidRaidGauntletController)).GetComponent<VoidRaidGauntletController>()
                        .SetPhases(new[] { Encounter("voidling1", "VoidRaidCrabBody"), Encounter("voidling2", "VoidRaidCrabBody"), Encounter("voidling3", "VoidRaidCrabBody") });
                    break;
                case "meridian":
                    new GameObject("MeridianEvent", typeof(MeridianEventTriggerInteraction));
                    break;
            }
        }
        static EntityStateMachine Machine(string name, string family)
        {
            var m = new GameObject(name, typeof(EntityStateMachine)).GetComponent<EntityStateMachine>();
            m.customName = name; m.family = family;
            return m;
        }
        static ScriptedCombatEncounter Encounter(string name, params string[] bodies)
        {
            var e = new GameObject(name, typeof(ScriptedCombatEncounter)).GetComponent<ScriptedCombatEncounter>();
            e.spawns = bodies;
            return e;
        }
    }
}
