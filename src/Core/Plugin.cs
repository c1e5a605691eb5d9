/*
 * Holds the compiled challenge catalogue and a per-run ledger. The ledger records completion
 * evidence and, once per encounter and challenge, turns qualifying evidence into grants for the
 * bound players. When the run finishes, it awards the combined challenge to players with all eight
 * required completions. A guide evaluator reads the same ledger, plus an observed route snapshot,
 * to pick the next piece of advice. Reward manifests are checked against the catalogue's key,
 * family and entitlement formats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BeyondMastery.Core
{
    /// <summary>Versioned challenge identities. Achievement definitions are deliberately compiled, never from disk or network.</summary>
    public static class Catalogue {
        public const string Rules = "standard.monsoon-karma8.v1";
        public static readonly Challenge[] Challenges = {
            new Challenge("mithrix_karma8", "Lunar Judgment", "lunar_sovereign", "Complete Mithrix with encounter-applied Karma 8 or higher."),
            new Challenge("voidling", "Beyond the Void", "void_ascendant", "Complete the entire Voidling encounter."),
            new Challenge("false_son", "Fallen Colossus", "gilded_colossus", "Complete False Son at Prime Meridian."),
            new Challenge("twisted_scavenger", "Lunar Exile", "lunar_exile", "Defeat one Twisted Scavenger in A Moment, Whole."),
            new Challenge("solus_wing", "Broken Wing", "alloy_interceptor", "Complete Solus Wing in Solutional Haunt."),
            new Challenge("collective_accept", "Accept and Decompile", "collective_digital", "Resolve the Collective offering through Acceptance."),
            new Challenge("collective_reject", "Purge", "collective_reclaimed", "Complete the hostile Solus Heart encounter and Rejection."),
            new Challenge("anima_harvester", "Memento of Bone", "ossuary", "Complete both Anima Harvester phases and final resolution."),
            new Challenge("echo_of_providence", "Echo of the Bulwark", "providence_effigy", "Complete the entire Echo of Providence encounter."),
            new Challenge("all_major_bosses", "The Final Reckoning", "worldbreaker", "Complete all eight bosses on this survivor in one run, then win. Rejection is required; Acceptance is not.")
        };
        /// <summary>
        /// Excludes the Acceptance branch and the combined challenge, leaving the eight keys that
        /// Count and Finish treat as "all eight".
        /// </summary>
        public static readonly string[] Required = Challenges.Where(x => x.Key != "collective_accept" && x.Key != "all_major_bosses").Select(x => x.Key).ToArray();
        /// <summary>
        /// Single throws for an unknown or repeated key, so callers such as Entitlement and
        /// RewardManifest.Validate fail rather than return null.
        /// </summary>
        public static Challenge Find(string key) => Challenges.Single(x => x.Key == key);
        /// <summary>
        /// For example, ("commando", "voidling") gives
        /// "BeyondMastery.achievement.commando.voidling.v1".
        /// </summary>
        public static string Achievement(string survivor, string challenge) => "BeyondMastery.achievement." + survivor + "." + challenge + ".v1";
        /// <summary>
        /// Keyed by the reward family rather than the challenge, so "voidling" for "commando"
        /// yields "BeyondMastery.reward.commando.void_ascendant.v1".
        /// </summary>
        public static string Entitlement(string survivor, string challenge) => "BeyondMastery.reward." + survivor + "." + Find(challenge).Family + ".v1";
        /// <summary>
        /// Only Monsoon and Eclipse1 through Eclipse8 pass; the empty default difficulty of a new
        /// RunState fails.
        /// </summary>
        public static bool StandardDifficulty(string difficulty) => difficulty == "Monsoon" || new[] { "Eclipse1", "Eclipse2", "Eclipse3", "Eclipse4", "Eclipse5", "Eclipse6", "Eclipse7", "Eclipse8" }.Contains(difficulty);
        /// <summary>
        /// Accepts 1 to 160 characters of letters, digits, '.', '_' or '-'; "commando" passes,
        /// while "a b" or a 161-character key throws.
        /// </summary>
        public static void ValidateKey(string key) { if (string.IsNullOrEmpty(key) || key.Length > 160 || key.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '_' && c != '-')) throw new ArgumentException("Invalid stable identity"); }
    }
    public sealed class Challenge {
        public readonly string Key, Name, Family, Requirement;
        public Challenge(string key,string name,string family,string requirement){Key=key;Name=name;Family=family;Requirement=requirement;}
    }
    [DataContract] public sealed class Participant { [DataMember] public string Player,Survivor; }
    [DataContract] public sealed class Evidence {
        [DataMember] public string Encounter,Challenge,Scene,Adapter,Resolution,Utc,Run,Timeline;
        [DataMember] public int Karma;
        [DataMember] public bool Complete;
        [DataMember] public string[] Phases,Participants;
    }
    /// <summary>
    /// Run ledger: every accepted piece of evidence is kept, and grant decisions are derived from
    /// it together with the run-level Rules and Difficulty.
    /// </summary>
    [DataContract] public sealed class RunState {
        [DataMember] public int Schema=1;
        /// <summary>
        /// Evidence must carry both of these GUIDs, so evidence from another run or timeline is
        /// ignored by Resolve.
        /// </summary>
        [DataMember] public string Id=Guid.NewGuid().ToString("N"), Timeline=Guid.NewGuid().ToString("N"), ParentCheckpoint="", Checkpoint="";
        [DataMember] public string Rules="standard.monsoon-karma8.v1", Mode="Run", Difficulty="", Branch="";
        [DataMember] public string[] Context=Array.Empty<string>();
        [DataMember] public List<Participant> Players=new List<Participant>();
        [DataMember] public List<Evidence> Evidence=new List<Evidence>();
        [DataMember] public bool Ended,Victory;
        /// <summary>
        /// The first binding for a player wins; later calls for the same player are ignored even
        /// with a different survivor. Only the survivor key is validated.
        /// </summary>
        public void Bind(string player,string survivor){ Catalogue.ValidateKey(survivor); if(Players.Any(x=>x.Player==player))return; Players.Add(new Participant{Player=player,Survivor=survivor});}
        /// <summary>
        /// Counts distinct required keys that have at least one qualifying entry naming the player,
        /// so repeats of one challenge still count once and the result is at most 8.
        /// </summary>
        public int Count(string player)=>Catalogue.Required.Count(k=>Evidence.Any(e=>e.Challenge==k&&e.Participants.Contains(player)&&Qualifies(e)));
        /// <summary>
        /// Depends on run-level Rules and Difficulty, so changing either later changes which stored
        /// evidence qualifies. Karma matters only for the Mithrix challenge, where Karma 7 fails
        /// and 8 passes.
        /// </summary>
        public bool Qualifies(Evidence e)=>Rules==Catalogue.Rules&&Catalogue.StandardDifficulty(Difficulty)&&e.Complete&&!(e.Challenge=="mithrix_karma8"&&e.Karma<8);
        /// <summary>Adjudicate exactly once; returns grants.</summary>
        public IReadOnlyList<Grant> Resolve(Evidence e){
            // Malformed, foreign, incomplete or post-end evidence returns no grants without
            // throwing. The combined challenge is rejected here because only Finish awards it.
            if(Ended||e.Run!=Id||e.Timeline!=Timeline||!e.Complete||string.IsNullOrEmpty(e.Adapter)||string.IsNullOrEmpty(e.Resolution)||string.IsNullOrEmpty(e.Encounter)||e.Participants==null||e.Phases==null||!Catalogue.Challenges.Any(x=>x.Key==e.Challenge&&x.Key!="all_major_bosses"))return Array.Empty<Grant>();
            // Deduplicates on the encounter and challenge pair; the same challenge under a
            // different encounter id is recorded again.
            if(Evidence.Any(x=>x.Encounter==e.Encounter&&x.Challenge==e.Challenge))return Array.Empty<Grant>();
            // The first collective_* evidence fixes the branch, and the other collective key is
            // then refused. For example, after "collective_reject", "collective_accept" returns
            // nothing.
            if(e.Challenge.StartsWith("collective_")){ if(Branch!=""&&Branch!=e.Challenge)return Array.Empty<Grant>(); Branch=e.Challenge; }
            // Stores a fresh object with copied arrays, so the caller's later edits to its
            // evidence or arrays do not reach the ledger.
            e = new Evidence{Encounter=e.Encounter,Challenge=e.Challenge,Scene=e.Scene,Adapter=e.Adapter,Resolution=e.Resolution,Karma=e.Karma,Complete=e.Complete,Phases=e.Phases.ToArray(),Participants=e.Participants.ToArray(),Utc=e.Utc,Run=e.Run,Timeline=e.Timeline};
            // Participants ["a","a","x"] with only "a" bound become ["a"].
            e.Participants = e.Participants.Distinct().Where(p=>Players.Any(x=>x.Player==p)).ToArray();
            // At 512 stored entries the next accepted evidence throws instead of being dropped
            // silently.
            if(Evidence.Count>=512)throw new InvalidOperationException("Run evidence bound exceeded; refusing incomplete proof.");
            Evidence.Add(e);
            // Non-qualifying evidence, such as Mithrix at Karma 5, is still stored but grants
            // nothing. Otherwise each bound player among the participants gets one grant.
            return !Qualifies(e)?Array.Empty<Grant>():Players.Where(p=>e.Participants.Contains(p.Player)).Select(p=>MakeGrant(p,e.Challenge,new[]{e})).ToArray();
        }
        /// <summary>
        /// Ended is set before any eligibility check, so a failed finish still closes the run, and
        /// later Resolve and Finish calls return nothing.
        /// </summary>
        public IReadOnlyList<Grant> Finish(bool victory){ if(Ended)return Array.Empty<Grant>(); Ended=true;Victory=victory;
            // Because && binds tighter than ||, the first clause rejects any Mode other than "Run"
            // or "EclipseRun". Choosing Acceptance disqualifies the combined challenge.
            if(Mode!="Run"&&Mode!="EclipseRun"||!victory||Branch=="collective_accept"||Rules!=Catalogue.Rules||!Catalogue.StandardDifficulty(Difficulty))return Array.Empty<Grant>();
            // Count == 8 guarantees First finds an entry for every required key, so the proof
            // lists the earliest qualifying entry per key in catalogue order.
            return Players.Where(p=>Count(p.Player)==8).Select(p=>MakeGrant(p,"all_major_bosses",Catalogue.Required.Select(k=>Evidence.First(e=>e.Challenge==k&&e.Participants.Contains(p.Player)&&Qualifies(e))).ToArray())).ToArray();
        }
        /// <summary>
        /// Utc is the grant time, not the evidence time. Context is assigned rather than copied, so
        /// the grant shares the run's array.
        /// </summary>
        private Grant MakeGrant(Participant p,string key,Evidence[] proof)=>new Grant{Player=p.Player,Survivor=p.Survivor,Challenge=key,Id=Catalogue.Achievement(p.Survivor,key),Entitlement=Catalogue.Entitlement(p.Survivor,key),Rules=Rules,Difficulty=Difficulty,Context=Context,Run=Id,Timeline=Timeline,Utc=DateTime.UtcNow.ToString("o"),Provenance="encounter",Proof=proof};
    }
    [DataContract] public sealed class Grant { [DataMember] public string Id,Entitlement,Player,Survivor,Challenge,Rules,Difficulty,Run,Timeline,Utc,Provenance; [DataMember] public Evidence[] Proof; [DataMember] public string[] Context; }
    [DataContract] public sealed class GuideDefinition {
        [DataMember] public int Revision = 1;
        [DataMember] public GuideEdge[] Edges;
    }
    [DataContract] public sealed class GuideEdge {
        [DataMember] public string Id, Challenge, Source, Destination, Interaction, Hint, Details, Action, CostSource;
        [DataMember] public string[] Prerequisites, Recovery;
        [DataMember] public bool OneWay=true;
    }
    /// <summary>
    /// Snapshot of where the player currently is, supplied by the caller; only GuideEngine reads
    /// it.
    /// </summary>
    public sealed class ObservedRoute {
        public string Scene = "";
        public bool ReincarnationReady, ReincarnationConsumed, CanRecover=true, AtLunarExit, AtHarvesterExit;
        public int Karma;
        public string FrogCost, ActiveChallenge;
        public bool HarvesterSecondPhase;
    }
    public sealed class GuideAdvice { public RouteAvailability Status; public string Next, Prerequisite; public int Count; }
    public static class GuideEngine {
        /// <summary>
        /// Checks run in order and the first match returns. Disclosure 0 gives the terse goal, 1
        /// uses edge hints, and any other value uses Action, falling back to Details. When
        /// disclosure is nonzero and fewer than eight are done, state and guide.Edges must be
        /// non-null.
        /// </summary>
        public static GuideAdvice Evaluate(RunState run, string player, ObservedRoute state, GuideDefinition guide, int disclosure){
            // With no run, Count is 0 and status is replaced just below.
            var advice=new GuideAdvice{Count=run?.Count(player)??0,Status=RouteAvailability.Ready};
            if(run==null){ advice.Status=RouteAvailability.TemporarilyUnavailable; advice.Next="Start an authoritative Monsoon run to track this attempt."; return advice; }
            // "Attempt complete." needs both a victorious finish and eight qualifying completions;
            // every other ended run gets the generic message.
            if(run.Ended||run.Branch=="collective_accept"){ advice.Status=RouteAvailability.Impossible; advice.Next=run.Victory&&advice.Count==8?"Attempt complete.":"This attempt ended. Permanent achievements remain earned."; return advice; }
            if(!Catalogue.StandardDifficulty(run.Difficulty)||run.Rules!=Catalogue.Rules){ advice.Status=RouteAvailability.Impossible; advice.Next="This ruleset does not qualify for the standard challenge."; return advice; }
            if(disclosure==0){ advice.Next="Complete all eight major encounters, then win."; return advice; }
            if(advice.Count==8){ advice.Next="Eight complete. Reach a victorious ending."; return advice; }
            // At a one-way exit without a ready page, a consumed but recoverable page is
            // TemporarilyUnavailable; anything else is MissingPrerequisite.
            if((state.AtLunarExit||state.AtHarvesterExit)&&!state.ReincarnationReady){
                advice.Status=state.ReincarnationConsumed&&state.CanRecover?RouteAvailability.TemporarilyUnavailable:RouteAvailability.MissingPrerequisite;
                advice.Next=disclosure<2?"Restore the continuation prerequisite before leaving.":"Obtain a usable Reincarnation page before this one-way exit.";
                advice.Prerequisite=state.ReincarnationConsumed?"The page is consumed; check recovery before committing.":"The required page is not ready.";
                return advice;
            }
            // Required keys this player has no qualifying evidence for, in catalogue order.
            var missing=Catalogue.Required.Where(k=>!run.Evidence.Any(e=>e.Challenge==k&&e.Participants.Contains(player)&&run.Qualifies(e))).ToArray();
            // Edge priority is the active challenge, then an edge leaving the current scene, then
            // any edge toward a missing challenge.
            var next=guide.Edges.FirstOrDefault(e=>e.Challenge==state.ActiveChallenge&&missing.Contains(e.Challenge))
                ?? guide.Edges.FirstOrDefault(e=>e.Source==state.Scene&&missing.Contains(e.Challenge))
                ?? guide.Edges.FirstOrDefault(e=>missing.Contains(e.Challenge));
            advice.Next = next==null?"Follow an available route to a remaining encounter.":disclosure==1?next.Hint:next.Action??next.Details;
            // Overrides the edge text while the Harvester's second phase is under way.
            if(state.HarvesterSecondPhase)advice.Next=disclosure<2?"Finish the encounter's remaining phase.":"Defeat the second Harvester phase.";
            // Status stays Ready here unless Mithrix is still missing and the player is in moon2
            // below Karma 8.
            if(missing.Contains("mithrix_karma8")&&state.Scene=="moon2"&&state.Karma<8){ advice.Status=RouteAvailability.MissingPrerequisite; advice.Prerequisite=disclosure<2?"The special encounter qualifier is not ready.":"Karma must be enabled and at least 8 before Mithrix begins."; }
            // Mutually exclusive with the previous check on whether Mithrix is missing, so it
            // never overwrites that prerequisite.
            if(state.FrogCost!=null&&state.Scene=="moon2"&&!missing.Contains("mithrix_karma8"))advice.Prerequisite=disclosure<2?"Use the onward route; avoid ending this attempt.":state.FrogCost;
            return advice;
        }
    }
    [DataContract] public sealed class RewardManifest {
        [DataMember(Name="schemaVersion")] public int SchemaVersion;
        [DataMember(Name="providerId")] public string ProviderId;
        [DataMember(Name="survivorKey")] public string SurvivorKey;
        [DataMember(Name="challengeKey")] public string ChallengeKey;
        [DataMember(Name="rewardFamily")] public string RewardFamily;
        [DataMember(Name="entitlementId")] public string EntitlementId;
        [DataMember(Name="skinProviderId")] public string SkinProviderId;
        [DataMember(Name="skinDefName")] public string SkinDefName;
        [DataMember(Name="presentationStatus")] public string PresentationStatus;
        [DataMember(Name="requiredPlugins")] public string[] RequiredPlugins;
        /// <summary>
        /// Throws ArgumentException on the first failed rule. An unknown ChallengeKey throws from
        /// Catalogue.Find instead.
        /// </summary>
        public void Validate(){
            if(SchemaVersion!=1)throw new ArgumentException("Unsupported reward manifest schema");
            Catalogue.ValidateKey(ProviderId);Catalogue.ValidateKey(SurvivorKey);Catalogue.ValidateKey(SkinProviderId);
            if(string.IsNullOrWhiteSpace(SkinDefName)||PresentationStatus!="ready")throw new ArgumentException("A ready, named real skin is required");
            // For survivor "commando" and challenge "voidling", RewardFamily must be
            // "void_ascendant" and EntitlementId must be
            // "BeyondMastery.reward.commando.void_ascendant.v1".
            if(Catalogue.Find(ChallengeKey).Family!=RewardFamily||Catalogue.Entitlement(SurvivorKey,ChallengeKey)!=EntitlementId)throw new ArgumentException("Manifest family/entitlement mismatch");
        }
    }
}
namespace BeyondMastery.API {
    public sealed class SurvivorIdentity {
        public readonly string Key, Provider;
        public readonly string NativeField;
        public readonly string[] BodyAliases;
        /// <summary>
        /// True only when the provider string is exactly "ror2".
        /// </summary>
        public bool Official=>Provider=="ror2";
        public SurvivorDef Definition { get; internal set; }
        /// <summary>
        /// The internal constructor means identities are created only inside this assembly;
        /// Definition is likewise set internally.
        /// </summary>
        internal SurvivorIdentity(string key,string provider,string field,string[] aliases){Key=key;Provider=provider;NativeField=field;BodyAliases=aliases;}
    }
    /// <summary>
    /// Carries most of the manifest's fields together with the resolved SkinDef instance.
    /// </summary>
    public sealed class SkinProviderBinding {
        public int SchemaVersion=1;
        public string ProviderId,SurvivorKey,ChallengeKey,RewardFamily,EntitlementId,SkinProviderId,SkinDefName;
        public string[] RequiredPlugins=Array.Empty<string>();
        public SkinDef Skin;
    }
}
