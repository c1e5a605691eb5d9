/*
 * Serialisable records for one run's progress. Bind registers players first. Resolve then checks
 * each piece of evidence, ignores duplicates, stores a copy and returns grants for qualifying
 * participants. Finish closes the run once and may add the all_major_bosses grant, using stored
 * evidence as proof.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace BeyondMastery.Core
{
    [DataContract]
    public sealed class Participant { [DataMember] public string Player, Survivor; }
    [DataContract]
    public sealed class Evidence { [DataMember] public string Encounter, Challenge, Scene, Adapter, Resolution, Utc, Run, Timeline; [DataMember] public int Karma; [DataMember] public bool Complete; [DataMember] public string[] Phases, Participants; }
    [DataContract]
    public sealed class RunState
    {
        [DataMember] public int Schema = 1;
        /// <summary>
        /// Id and Timeline are fresh GUIDs for each new instance; Resolve only accepts evidence
        /// that carries both.
        /// </summary>
        [DataMember] public string Id = Guid.NewGuid().ToString("N");
        [DataMember] public string Timeline = Guid.NewGuid().ToString("N");
        [DataMember] public string ParentCheckpoint = "";
        [DataMember] public string Checkpoint = "";
        [DataMember] public string Rules = Catalogue.Rules;
        [DataMember] public string Difficulty;
        [DataMember] public string Mode = "Run";
        [DataMember] public string[] Context = Array.Empty<string>();
        [DataMember] public bool Ended, Victory;
        [DataMember] public List<Participant> Players = new List<Participant>();
        [DataMember] public List<Evidence> Evidence = new List<Evidence>();
        /// <summary>
        /// Holds the first collective_ challenge that was resolved; evidence for the other
        /// collective branch is refused afterwards.
        /// </summary>
        [DataMember] public string Branch = "";
        /// <summary>
        /// The first binding for a player wins, so a later Bind with a different survivor is
        /// ignored, though that survivor is still validated.
        /// </summary>
        public void Bind(string player, string survivor) { Catalogue.ValidateKey(survivor); if (!Players.Any(x => x.Player == player)) Players.Add(new Participant { Player = player, Survivor = survivor }); }
        /// <summary>
        /// Counts the distinct required keys for which qualifying evidence names the player, from 0
        /// to 8.
        /// </summary>
        public int Count(string player) => Catalogue.Required.Count(k => Evidence.Any(e => e.Challenge == k && e.Participants.Contains(player) && Qualifies(e)));
        /// <summary>
        /// Qualification also depends on the run's rules and difficulty. Mithrix with Karma 7 is
        /// stored but earns no grant.
        /// </summary>
        public bool Qualifies(Evidence e) => Rules == Catalogue.Rules && Catalogue.StandardDifficulty(Difficulty) && e.Complete && (e.Challenge != "mithrix_karma8" || e.Karma >= 8);
        public IReadOnlyList<Grant> Resolve(Evidence e)
        {
            // Refuses evidence for an ended run, another run or timeline, incomplete or partly
            // empty records, unknown keys, and the capstone, which only Finish grants.
            if (Ended || e.Run != Id || e.Timeline != Timeline || !e.Complete || string.IsNullOrEmpty(e.Adapter) || string.IsNullOrEmpty(e.Resolution) || string.IsNullOrEmpty(e.Encounter) || e.Participants == null || e.Phases == null || !Catalogue.Challenges.Any(x => x.Key == e.Challenge && x.Key != "all_major_bosses")) return Array.Empty<Grant>();
            if (Evidence.Any(x => x.Encounter == e.Encounter && x.Challenge == e.Challenge)) return Array.Empty<Grant>();
            if (e.Challenge.StartsWith("collective_") && Branch != "" && Branch != e.Challenge) return Array.Empty<Grant>();
            // Stores a copy, including the arrays, so later changes by the caller can't alter
            // stored proof.
            e = new Evidence { Encounter = e.Encounter, Challenge = e.Challenge, Scene = e.Scene, Adapter = e.Adapter, Resolution = e.Resolution, Karma = e.Karma, Complete = e.Complete, Phases = e.Phases.ToArray(), Participants = e.Participants.ToArray(), Utc = e.Utc, Run = e.Run, Timeline = e.Timeline };
            // Removes duplicate participants and drops anyone not bound to the run.
            e.Participants = e.Participants.Distinct().Where(p => Players.Any(x => x.Player == p)).ToArray();
            // Stops at 512 stored records by throwing, not by silently dropping evidence.
            if (Evidence.Count >= 512) throw new InvalidOperationException("Run evidence bound exceeded; refusing incomplete proof.");
            Evidence.Add(e);
            if (e.Challenge.StartsWith("collective_")) Branch = e.Challenge;
            // Non-qualifying evidence is still kept, although it yields no grants.
            if (!Qualifies(e)) return Array.Empty<Grant>();
            return Players.Where(p => e.Participants.Contains(p.Player)).Select(p => MakeGrant(p, e.Challenge, new[] { e })).ToArray();
        }
        public IReadOnlyList<Grant> Finish(bool victory)
        {
            if (Ended) return Array.Empty<Grant>();
            Ended = true; Victory = victory;
            // Ended is set before these checks, so a losing Finish still closes the run.
            if ((Mode != "Run" && Mode != "EclipseRun") || !victory || Branch == "collective_accept" || Rules != Catalogue.Rules || !Catalogue.StandardDifficulty(Difficulty)) return Array.Empty<Grant>();
            // Proof is the first qualifying record for each key, in Required order. Since Count
            // equals 8, every First call finds one.
            return Players.Where(p => Count(p.Player) == 8).Select(p => MakeGrant(p, "all_major_bosses", Catalogue.Required.Select(k => Evidence.First(e => e.Challenge == k && e.Participants.Contains(p.Player) && Qualifies(e))).ToArray())).ToArray();
        }
        /// <summary>
        /// Utc is stamped when the grant is made, in round-trip "o" format.
        /// </summary>
        private Grant MakeGrant(Participant p, string key, Evidence[] proof) => new Grant { Player = p.Player, Survivor = p.Survivor, Challenge = key, Id = Catalogue.Achievement(p.Survivor, key), Entitlement = Catalogue.Entitlement(p.Survivor, key), Rules = Rules, Difficulty = Difficulty, Context = Context, Run = Id, Timeline = Timeline, Utc = DateTime.UtcNow.ToString("o"), Provenance = "encounter", Proof = proof };
    }
    [DataContract]
    public sealed class Grant { [DataMember] public string Id, Entitlement, Player, Survivor, Challenge, Rules, Difficulty, Run, Timeline, Utc, Provenance; [DataMember] public Evidence[] Proof; [DataMember] public string[] Context; }
}
