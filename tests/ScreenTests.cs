using System.IO;
using System.Linq;
using Xunit;

namespace BeyondMastery.Tests;

/// <summary>Jobs 11 to 14: the plug-in's screens through the program, as a player opens and clicks them.</summary>
public class ScreenTests
{
    // Commando earns Mithrix on Karma 8 (the matrix's first cell, Commando's row).
    static readonly string Mithrix = "survivor Commando\nrun Monsoon\n" + Play.Mithrix;

    /// <summary>The output after the last occurrence of the command line "> command".</summary>
    static string After(string output, string command) => output.Substring(output.LastIndexOf("> " + command + "\n"));

    [Fact]
    public void LogbookEntryOpensTheMatrixWhoseButtonsPageFilterAndOpenDetailsEclipseAndGuide()
    {
        var play = new Play();
        // The matrix has 57 buttons on a full page: headers 1-10, cells 11-50, then Previous, Next, filter, Official,
        // Eclipse, ?, Close. A dialog opened on top numbers its buttons after them.
        var output = play.Run(Mithrix + "gameover lose\neclipse Commando 3\nlogbook\nui\nclick 7\nclick 8\nui\n"
            + "click 52\nui\nclick 33\nclick 53\nui\nclick 13\nclick 54\nui\nclick 15\nui\nclick 18\nclick 17\n"
            + "bm_matrix\nclick 11\nui\nclick 61\nclick 12\nui\nclick 61\nclick 56\nclick 59\nui\nclick 58\nui\n");
        var parts = output.Split("> ui\n");
        Assert.Contains("[6] Lore\n  [7] Beyond Mastery\n  [8] Back", parts[1]);
        Assert.Contains("1 earned achievements · 6 survivor rows in this view", parts[2]);
        Assert.Contains("Survivor | [1] Challenge 1 | [2] Challenge 2", parts[2]);
        Assert.Contains("Commando 1/10 | [11] [X] No skin | [12] [ ] |", parts[2]);
        Assert.Contains("Engineer 0/10 |", parts[2]);
        Assert.Contains("Railgunner 0/10 |", parts[3]);
        Assert.DoesNotContain("Commando 1/10", parts[3]);
        Assert.Contains("0 survivor rows in this view", parts[4]);
        Assert.Contains("[13] Complete", parts[4]);
        Assert.Contains("[13] All\n  [14] Modded", parts[5]);
        Assert.Contains("Commando: E1 [X] E2 [X] E3 [X] E4 [ ]", parts[6]);
        // Earned: the requirement, provenance and time show whatever the disclosure; unearned: hidden at level 0.
        Assert.Contains("Lunar Judgment\n  Complete Mithrix with encounter-applied Karma 8 or higher.", parts[7]);
        Assert.Contains("Provenance: encounter · ", parts[7]);
        Assert.Contains("[58] Restore preferred skin\n  [59] ? Open guide\n  [60] Track / Untrack", parts[7]);
        Assert.Contains("Beyond Mastery requirement\n  A major encounter challenge.", parts[8]);
        Assert.Contains("Beyond Mastery guide · 1/9", parts[9]);
        Assert.Contains("Seek the ruler of the moon", parts[9]);
        Assert.Contains("Beyond Mastery guide · 2/9", parts[10]);
        Assert.Contains("The deepest void holds a three-part trial.", parts[10]);
        // The chosen disclosure is saved for the profile: the next start names the columns.
        Assert.Contains("Survivor | [1] Lunar Judgment | [2] Beyond the Void", play.Run("bm_matrix\nui\n"));
    }

    [Fact]
    public void TrackedObjectiveShowsCountNextStepAndPrerequisiteUntilUntracked()
    {
        // Full route (the guide's ? and level 3), then Track on a cell; the dialogs are closed before the run goes on.
        var output = new Play().Run("survivor Commando\nrun Monsoon\nbm_matrix\nclick 56\nclick 60\nclick 59\nclick 11\nclick 60\nclick 61\nclick 57\n"
            + "scene moon2\nkarma 5\nwait 1\nobjectives\n" + Mithrix.Replace("survivor Commando\nrun Monsoon\nscene moon2\n", "")
            + "wait 1\nobjectives\nscene limbo\nwait 1\nobjectives\nbm_matrix\nclick 11\nclick 60\nwait 1\nobjectives\n");
        var parts = output.Split("> objectives\n");
        Assert.Contains("Final Reckoning: 0/8\nRaise Karma to 8+, then defeat Mithrix on moon2 through all four phases.\nKarma must be enabled and at least 8 before Mithrix begins.", parts[1]);
        Assert.Contains("Final Reckoning: 1/8\n", parts[2]);
        Assert.Contains("Glass Frog: 10 pets remaining; 1 per pet (LunarCoin).", parts[2]);
        Assert.Contains("Obtain a usable Reincarnation page before this one-way exit.\nThe required page is not ready.", parts[3]);
        Assert.DoesNotContain("Final Reckoning", parts[4]);
    }

    [Fact]
    public void CharacterSelectHotlistFollowsTheSurvivorAndItsSettings()
    {
        var play = new Play();
        var output = play.Run(Mithrix + "gameover lose\ncharselect Commando\nui\ncharselect Huntress\nui\n");
        var parts = output.Split("> ui\n");
        Assert.Contains("Commando  /  BOSS HOTLIST\n  1 / 10 earned for this survivor\n  [X] Mithrix · Karma 8+\n  [ ] Voidling", parts[1]);
        Assert.Contains("All boss observers enabled", parts[1]);
        Assert.Contains("Huntress  /  BOSS HOTLIST\n  0 / 10 earned for this survivor\n  [ ] Mithrix · Karma 8+", parts[2]);
        var config = Path.Combine(play.Game, "BepInEx", "config", "com.valnetix.beyondmastery.cfg");
        File.WriteAllText(config, "[Storage]\nRoot = " + play.Storage + "\n[CharacterSelect]\nHideBossNames = true\n");
        Assert.Contains("[X] Mithrix · Karma 8+\n  [ ] Encounter 2\n", play.Run("charselect Commando\nui\n"));
        File.WriteAllText(config, "[Storage]\nRoot = " + play.Storage + "\n[CharacterSelect]\nShowBossHotlist = false\n");
        Assert.DoesNotContain("BOSS HOTLIST", play.Run("charselect Commando\nui\n"));
    }

    [Fact]
    public void RestorePreferredSkinPutsTheEarnedRewardSkinBack()
    {
        var plugins = Play.PluginFolder + Path.PathSeparator + Play.ExampleFolder;
        // The Lunar skin is chosen (recorded as preferred), then the default; the earned cell's Restore brings it back.
        var output = new Play().Run(Mithrix + "gameover lose\nskin Commando 1\nskin Commando 0\nprofile\nbm_matrix\nclick 11\nclick 58\nprofile\n", plugins: plugins);
        Assert.Contains("skin CommandoBody 0 (skinCommandoDefault)", output.Split("> profile\n")[1]);
        Assert.Contains("skin CommandoBody 1 (skinCommandoLunar)", output.Split("> profile\n")[2]);
    }
}
