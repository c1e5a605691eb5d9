/*
 * Defines the fixed challenge catalogue and the string helpers that name achievements and rewards,
 * check identifiers and recognise qualifying difficulties. RunState stamps Rules on each run and
 * compares against it. Required is derived from Challenges when the class initialises.
 */
using System;
using System.Linq;

namespace BeyondMastery.Core
{
    public static class Catalogue
    {
        public const string Rules = "standard.monsoon-karma8.v1";
        public static readonly Challenge[] Challenges = new[]
        {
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
        /// Leaves out the Acceptance branch and the capstone itself, which leaves eight keys.
        /// RunState.Finish awards all_major_bosses only when a player has qualifying evidence for
        /// all eight.
        /// </summary>
        public static readonly string[] Required = Challenges.Where(x => x.Key != "collective_accept" && x.Key != "all_major_bosses").Select(x => x.Key).ToArray();
        /// <summary>
        /// Single throws if no key matches, so Entitlement also throws for an unknown challenge.
        /// </summary>
        public static Challenge Find(string key) => Challenges.Single(x => x.Key == key);
        public static string Achievement(string survivor, string challenge) => "BeyondMastery.achievement." + survivor + "." + challenge + ".v1";
        /// <summary>
        /// The reward id uses the challenge's Family rather than its key. For example, ("x",
        /// "voidling") gives "BeyondMastery.reward.x.void_ascendant.v1". Achievement uses the key
        /// directly.
        /// </summary>
        public static string Entitlement(string survivor, string challenge) => "BeyondMastery.reward." + survivor + "." + Find(challenge).Family + ".v1";
        public static void ValidateKey(string key)
        {
            // Accepts 1 to 160 characters made of letters or digits (as char.IsLetterOrDigit
            // defines them), '.', '_' or '-'.
            if (string.IsNullOrEmpty(key) || key.Length > 160 || key.Any(c => !char.IsLetterOrDigit(c) && c != '.' && c != '_' && c != '-'))
                throw new ArgumentException("Invalid stable identity");
        }
        /// <summary>
        /// The match is exact and case-sensitive: "Monsoon" or "Eclipse1" through "Eclipse8".
        /// </summary>
        public static bool StandardDifficulty(string difficulty) => difficulty == "Monsoon" || (new[] { "Eclipse1", "Eclipse2", "Eclipse3", "Eclipse4", "Eclipse5", "Eclipse6", "Eclipse7", "Eclipse8" }).Contains(difficulty);
    }
    public sealed class Challenge
    {
        public readonly string Key, Name, Family, Requirement;
        public Challenge(string key, string name, string family, string requirement) { Key = key; Name = name; Family = family; Requirement = requirement; }
    }
}
