/*
 * Plays each major encounter as a command script and checks the transcript and the profile it
 * prints. Each encounter should give one achievement and one unlockable, the capstone should come
 * only after all eight plus a won run, and runs that break a rule should grant nothing. The script
 * constants are concatenated into single runs, so each encounter has to leave the run able to
 * continue into the next. Start picks the survivor and the Monsoon ruleset.
 */
using BeyondMastery.Core;
using Xunit;

namespace BeyondMastery.Tests;

/// <summary>Jobs 4 and 5: each encounter, played through the stand-in game program, grants once; the capstone; the refusals.</summary>
public class EncounterTests
{
    const string Start = "survivor Commando\nrun Monsoon\n";
    const string Providence = "scene providence\nstate ProvidenceEncounter Phase1\nstate ProvidenceEncounter Phase2\nstate ProvidenceEncounter Phase3\nstate ProvidenceEncounter Phase4\nstate ProvidenceEncounter BossDeath\nstate ProvidenceEncounter EncounterFinished\n";
    const string Harvester = "scene champrush\nstate ChampRush ReaperFight\nstate ChampRush ReaperSpawnSecondPhase\nstate ChampRush ReaperFightSecondPhase\nspawn reaper2\nkill reaper2\nstate ChampRush Aftermath\n";
    const string Wing = "scene solutionalhaunt\nstate SolusWing Mission1Tunnel\nstate SolusWing Mission2Fight\nstate SolusWing Mission3Darkness\nstate SolusWing Mission4Desperation\nstate SolusWing Mission5Death\n";
    const string Heart = "scene solusweb\nstate SolusWeb Mission0\nstate SolusWeb MissionCompleted\n";
    /// <summary>
    /// Both share the Solus Heart missions and differ only in the offering outcome, so the two
    /// collective branches can follow each other in one run.
    /// </summary>
    const string Reject = Heart + "state Offering Death\n", Accept = Heart + "state Offering OfferingAccepted\n";
    const string Scavenger = "scene limbo\nstate LunarScavengerEncounter WaitForAllMonstersDead\nspawn scavenger\nkill scavenger\nstate LunarScavengerEncounter FadeOut\n";
    const string Voidling = "scene voidraid\nspawn voidling1\nkill voidling1\nspawn voidling2\nkill voidling2\nspawn voidling3\nkill voidling3\noutro\n";
    const string FalseSon = "scene meridian\nmeridian MeridianEventWaveActive\nmeridian BossWaveActive\nmeridian PostEventChest\nmeridian MeridianEventCleared\n";
    /// <summary>
    /// Eight encounters, with Reject standing for the Solus Heart. Accept is left out because a run
    /// that took collective_accept cannot also take collective_reject or the capstone.
    /// </summary>
    const string AllEight = Play.Mithrix + Providence + Harvester + Wing + Reject + Scavenger + Voidling + FalseSon;

    /// <summary>Each key's encounter; the Solus Heart's other outcome follows in the same run and is refused.</summary>
    public static TheoryData<string, string> Encounters => new()
    {
        { "mithrix_karma8", Play.Mithrix }, { "echo_of_providence", Providence }, { "anima_harvester", Harvester }, { "solus_wing", Wing },
        { "collective_reject", Reject + Accept }, { "collective_accept", Accept + Reject }, { "twisted_scavenger", Scavenger }, { "voidling", Voidling }, { "false_son", FalseSon }
    };

    [Theory, MemberData(nameof(Encounters))]
    public void EncounterGrantsOnce(string key, string script)
    {
        var output = new Play().Run(Start + script + "profile\n");
        // Exactly one unlock, even though each Heart case plays the opposite branch afterwards in
        // the same run.
        Assert.Equal(1, Play.Count(output, "Achievement unlocked: "));
        Assert.Contains("Profile Player: 1 achievements, 1 unlockables", output);
        Assert.Contains("achievement " + Catalogue.Achievement("ror2.commando", key) + " (", output);
        Assert.Contains("unlockable " + Catalogue.Entitlement("ror2.commando", key), output);
    }

    /// <summary>A lost run with all eight earns no capstone; a won replay earns it and celebrates the eight held grants no more.</summary>
    [Fact]
    public void AllEightThenWinGrantsCapstone()
    {
        // The first pass earns the eight and loses; the second replays them in a new Monsoon run
        // and wins. Nine unlocks means the replayed eight were not celebrated again and only the
        // capstone was added.
        var output = new Play().Run(Start + AllEight + "gameover lose\nrun Monsoon\n" + AllEight + "gameover win\nprofile\n");
        Assert.Equal(9, Play.Count(output, "Achievement unlocked: "));
        var capstone = output.IndexOf("Achievement unlocked: Beyond Mastery: Commando / Challenge 10\n");
        // The capstone appears only after the win command, not when the eighth encounter ended.
        Assert.True(capstone > output.IndexOf("> gameover win"));
        Assert.Contains("achievement " + Catalogue.Achievement("ror2.commando", "all_major_bosses") + " (", output);
        Assert.Contains("Profile Player: 9 achievements, 9 unlockables", output);
    }

    /// <summary>A skipped phase, Karma 7, FailChampRush, a scene change before the finale, a dead player and Drizzle grant nothing.</summary>
    [Fact]
    public void RefusedEncountersGrantNothing()
    {
        // Each segment breaks one rule: a forced Phase3, Karma 7, FailChampRush before the second
        // phase, a scene change before the offering, and a death on providence. A Drizzle run then
        // completes Providence in full.
        var output = new Play().Run(Start
            + Play.Mithrix.Replace("state BrotherEncounter Phase3", "force BrotherEncounter Phase3")
            + Play.Mithrix.Replace("karma 8", "karma 7")
            + Harvester.Replace("state ChampRush ReaperFightSecondPhase", "state ChampRush FailChampRush\nstate ChampRush ReaperFightSecondPhase")
            + Heart + "scene solusweb\nstate Offering Death\n"
            + Providence.Replace("scene providence", "scene providence\ndie")
            + "gameover lose\nrun Drizzle\n" + Providence + "profile\n");
        Assert.Equal(0, Play.Count(output, "Achievement unlocked: "));
        // Only three encounters reached resolution. Each one shows zero qualifying grants for its
        // own reason: Karma below 8, no bound participant after the death, or the Easy difficulty.
        Assert.Equal(3, Play.Count(output, " resolved on "));
        Assert.Contains("mithrix_karma8 resolved on Monsoon; bound participants=1; qualifying grants=0", output);
        Assert.Contains("echo_of_providence resolved on Monsoon; bound participants=0; qualifying grants=0", output);
        Assert.Contains("echo_of_providence resolved on Easy; bound participants=1; qualifying grants=0", output);
        Assert.Contains("Profile Player: 0 achievements, 0 unlockables", output);
    }
}
