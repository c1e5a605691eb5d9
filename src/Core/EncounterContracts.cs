/*
 * Declares, for each encounter key, the game types, fields, properties and methods that tracking
 * that encounter depends on, and checks them against a type resolver the caller supplies. Small
 * helpers build NativeRequirement records tagged "type", "field", "property" or "method". The All
 * table joins these records into one array per key. Require looks up a key, tests every record
 * with Matches and the resolver, and throws one MissingMemberException that lists every
 * description that failed, so a single call reports all gaps at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeyondMastery.Core
{
    internal static class EncounterContracts
    {
        /// <summary>
        /// These are namespace prefixes for the encounter state types. States appends each short
        /// state name to its prefix by plain concatenation, so every prefix must keep its trailing
        /// dot.
        /// </summary>
        internal const string Brother = "EntityStates.Missions.BrotherEncounter.";
        internal const string Providence = "EntityStates.Missions.ProvidenceBossEncounter.";
        internal const string Harvester = "EntityStates.Missions.ChampRush.";
        internal const string Wing = "EntityStates.SolusWing2.";
        internal const string Heart = "EntityStates.SolusHeart.";
        internal const string Scavenger = "EntityStates.Missions.LunarScavengerEncounter.";

        static NativeRequirement Field(string type, string name, string value) => new NativeRequirement(type, "field", name, value);
        static NativeRequirement Property(string type, string name, string value) => new NativeRequirement(type, "property", name, value);
        /// <summary>
        /// result is the return type's full name and args are the full names of the parameter
        /// types, so SetState is described as returning System.Void with one
        /// EntityStates.EntityState parameter.
        /// </summary>
        static NativeRequirement Method(string type, string name, string result, params string[] args) => new NativeRequirement(type, "method", name, result, args);
        /// <summary>
        /// Builds one type-only requirement per name, so States(Heart, "Phase0.Mission0") names
        /// EntityStates.SolusHeart.Phase0.Mission0. A '+' inside a name, as in the finale entries,
        /// is the CLR separator for a nested type.
        /// </summary>
        static NativeRequirement[] States(string prefix, params string[] names) => names.Select(n => new NativeRequirement(prefix + n, "type")).ToArray();
        /// <summary>
        /// Adds three records to the six shared state types: the finishedServer field and nextState
        /// property on the named base state, plus EntityStateMachine.SetState. For Brother this
        /// gives nine records, and the mithrix_karma8 entry appends three KarmaManager members to
        /// make twelve.
        /// </summary>
        static NativeRequirement[] Phases(string prefix, string baseName) => States(prefix, "Phase1", "Phase2", "Phase3", "Phase4", "BossDeath", "EncounterFinished").Concat(new[]{
            Field(prefix + baseName, "finishedServer", "System.Boolean"), Property(prefix + baseName, "nextState", "EntityStates.EntityState"),
            Method("RoR2.EntityStateMachine", "SetState", "System.Void", "EntityStates.EntityState")
        }).ToArray();

        /// <summary>
        /// Each array is built once when the class initialises and stands alone for its key, which
        /// is why several keys repeat the SetState record.
        /// </summary>
        internal static readonly Dictionary<string, NativeRequirement[]> All = new Dictionary<string, NativeRequirement[]> {
            ["mithrix_karma8"] = Phases(Brother, "BrotherEncounterPhaseBaseState").Concat(new[]{
                Property("RoR2.KarmaManager", "instance", "RoR2.KarmaManager"),
                Method("RoR2.KarmaManager", "IsKarmaEnabled", "System.Boolean"),
                Method("RoR2.KarmaManager", "GetEffectiveKarma", "System.Int32")}).ToArray(),
            ["echo_of_providence"] = Phases(Providence, "ProvidenceBossEncounterPhaseBaseState").Concat(new[]{
                new NativeRequirement("RoR2.ProvidenceEncounterController", "type")}).ToArray(),
            ["anima_harvester"] = States(Harvester, "ReaperFight", "ReaperSpawnSecondPhase", "ReaperFightSecondPhase", "Aftermath", "FailChampRush").Concat(new[]{
                Property("RoR2.ChampRushMissionController", "instance", "RoR2.ChampRushMissionController"),
                Field("RoR2.ChampRushMissionController", "reaperFirstPhase", "RoR2.ScriptedCombatEncounter"),
                Field("RoR2.ChampRushMissionController", "reaperSecondPhase", "RoR2.ScriptedCombatEncounter"),
                Method("RoR2.EntityStateMachine", "SetState", "System.Void", "EntityStates.EntityState")}).ToArray(),
            ["solus_wing"] = States(Wing, "Mission1Tunnel", "Mission2Fight", "Mission3Darkness", "Mission4Desperation", "Mission5Death").Concat(new[]{
                Field("RoR2.SolutionalHauntReferences", "singletonInstance", "RoR2.SolutionalHauntReferences"),
                Field("RoR2.SolutionalHauntReferences", "phaseStateMachine", "RoR2.EntityStateMachine"),
                Method("RoR2.EntityStateMachine", "SetState", "System.Void", "EntityStates.EntityState")}).ToArray(),
            ["collective"] = States(Heart, "Phase0.Mission0", "Death.MissionCompleted", "Death.SolusHeartFinaleSequence+OfferingAccepted", "Death.SolusHeartFinaleSequence+Death").Concat(new[]{
                Field("RoR2.SolusWebMissionController", "phaseStateMachine", "RoR2.EntityStateMachine"),
                Field("RoR2.SolusWebMissionController", "offeringMaster", "RoR2.CharacterMaster"),
                Method("RoR2.EntityStateMachine", "SetState", "System.Void", "EntityStates.EntityState")}).ToArray(),
            ["twisted_scavenger"] = States(Scavenger, "WaitForAllMonstersDead", "FadeOut").Concat(new[]{
                Method("RoR2.EntityStateMachine", "SetState", "System.Void", "EntityStates.EntityState"),
                Method("RoR2.ScriptedCombatEncounter", "BeginEncounter", "System.Void"),
                Property("RoR2.ScriptedCombatEncounter", "hasSpawnedServer", "System.Boolean")}).ToArray(),
            ["voidling"] = new[]{
                Property("RoR2.VoidRaidGauntletController", "instance", "RoR2.VoidRaidGauntletController"),
                Field("RoR2.VoidRaidGauntletController", "phaseEncounters", "RoR2.ScriptedCombatEncounter[]"),
                Method("RoR2.ScriptedCombatEncounter", "BeginEncounter", "System.Void"),
                Property("RoR2.ScriptedCombatEncounter", "hasSpawnedServer", "System.Boolean"),
                Method("RoR2.VoidRaidGauntletController", "SpawnOutroPortal", "System.Void")},
            ["false_son"] = new[]{
                Property("RoR2.MeridianEventTriggerInteraction", "instance", "RoR2.MeridianEventTriggerInteraction"),
                Property("RoR2.MeridianEventTriggerInteraction", "NetworkmeridianEventState", "RoR2.MeridianEventState"),
                Method("RoR2.MeridianEventTriggerInteraction", "HandleNodeGateActivation", "System.Void", "RoR2.MeridianEventState"),
                Method("RoR2.MeridianEventTriggerInteraction", "HandleMeridianEventClearedState", "System.Void")}
        };

        internal static void Require(string key, Func<string, Type> resolve)
        {
            // All[key] throws KeyNotFoundException for a key that is not in the table. Otherwise
            // every record is tested, not only those up to the first failure, so the message names
            // every unmatched member.
            string[] miss = All[key].Where(r => !r.Matches(resolve)).Select(r => r.Description).ToArray();
            // Returning normally on an empty miss list is the only success path.
            if (miss.Length > 0) throw new MissingMemberException(string.Join(", ", miss));
        }
    }
}
