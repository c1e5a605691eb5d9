/*
 * Drives the game program through Play scripts and checks its console output, the settings file it
 * writes and the run record it saves. Startup tests read the bound settings and show that an
 * edited storage root takes effect on the next start. Others check content counts, the run state
 * decoded from a save, the status summary and how the profile key follows the account identity. A
 * Play instance keeps its game folder and storage between Run calls, so later runs in a test see
 * files written by earlier ones.
 */
using System;
using System.IO;
using System.Linq;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using Xunit;

namespace BeyondMastery.Tests;

/// <summary>Jobs 1, 2, 3, 7 and 18 through the stand-in game program.</summary>
public class StartTests
{
    /// <summary>
    /// The plug-in's settings file inside the game folder, which tests read and rewrite between
    /// runs.
    /// </summary>
    static string ConfigFile(Play play) => Path.Combine(play.Game, "BepInEx", "config", "com.valnetix.beyondmastery.cfg");

    [Fact]
    public void StartLoadsBindsConfigAndReadsAnEditedValue()
    {
        var play = new Play();
        var output = play.Run("");
        Assert.Contains("Loading [Beyond Mastery 0.1.5]", output);
        Assert.Contains("[Info   :Beyond Mastery] All boss observers enabled", output);
        Assert.Contains("Beyond Mastery storage: " + play.Storage, output);
        var config = File.ReadAllText(ConfigFile(play));
        foreach (var setting in new[] { "Root = " + play.Storage, "UseOfflineIdentity = false", "ShowBossHotlist = true", "HideBossNames = false" }) Assert.Contains(setting, config);
        var moved = Path.Combine(play.Game, "moved");
        // Only the Root line is swapped, so every other setting keeps its value; the next start
        // must report the new folder.
        File.WriteAllText(ConfigFile(play), config.Replace("Root = " + play.Storage, "Root = " + moved));
        Assert.Contains("Beyond Mastery storage: " + moved, play.Run(""));
    }

    [Fact]
    public void ContentHasOneUnlockableAndAchievementPerSurvivorAndChallenge()
    {
        var output = new Play().Run("content\n");
        Assert.Contains("60 unlockables, 60 achievements", output);
        Assert.Contains(Catalogue.Achievement("ror2.artificer", "voidling") + ": Beyond Mastery: Artificer / Challenge 2 -> " + Catalogue.Entitlement("ror2.artificer", "voidling") + " (Beyond Mastery cosmetic entitlement)", output);
    }

    /// <summary>
    /// Saves the run to save.txt, then picks the one tab-separated line whose second field is the
    /// run key; its third field is the Base64 of the encoded RunState. Single throws if that key is
    /// missing or repeated.
    /// </summary>
    static RunState SavedRun(Play play, string script)
    {
        var file = Path.Combine(play.Game, "save.txt");
        play.Run(script + "save " + file + "\n");
        var data = File.ReadAllLines(file).Select(l => l.Split('\t')).Single(p => p[1] == "com.valnetix.beyondmastery.run.v1")[2];
        return Codec.Decode<RunState>(Convert.FromBase64String(data));
    }

    [Fact]
    public void RunTrackingRecordsDifficultyModeContextAndPlayers()
    {
        var play = new Play();
        var run = SavedRun(play, "survivor Huntress\nrun Monsoon\n");
        Assert.Equal(("Monsoon", "Run"), (run.Difficulty, run.Mode));
        // The context entries must already be stored in sorted order.
        Assert.Equal(run.Context.OrderBy(x => x), run.Context);
        Assert.Contains("mod:com.valnetix.beyondmastery@0.1.5", run.Context);
        Assert.Contains("expansion:DLC1=True", run.Context);
        Assert.Equal("ror2.huntress", Assert.Single(run.Players).Survivor);
        var eclipse = SavedRun(play, "run Eclipse3\n");
        Assert.Equal(("Eclipse3", "EclipseRun"), (eclipse.Difficulty, eclipse.Mode));
        Assert.Contains("All boss observers enabled / Monsoon", play.Run("run Monsoon\nbm_status\n"));
    }

    [Fact]
    public void StatusShowsSummaryStoragePathAndProfileHash()
    {
        var play = new Play();
        var output = play.Run("bm_status\n");
        var profile = Ledger.ProfileKey("steam:" + Play.Steam, "Player");
        Assert.Contains("All boss observers enabled\n\nWaiting for an authoritative run\n" + play.Storage + "\nProfile: " + profile, output);
        Assert.True(Directory.Exists(Path.Combine(play.Storage, profile)));
    }

    [Fact]
    public void IdentityComesFromSteamPlatformOrOfflineSetting()
    {
        var play = new Play();
        // Without an account identity, the status prints the offline hint and no profile key after
        // "Profile: ".
        Assert.Contains("Account identity unavailable. Offline play can use Storage.UseOfflineIdentity.\n" + play.Storage + "\nProfile: \n", play.Run("bm_status\n", ""));
        Assert.Contains("Profile: " + Ledger.ProfileKey("platform:0:eos-1", "Player"), play.Run("host 0\nbm_status\n", "--platform eos-1"));
        var offline = new Play(settings: "UseOfflineIdentity = true\n");
        var first = offline.Run("bm_status\n", "");
        // The offline id is written once into storage and read back, so the second start yields
        // the same profile key.
        var uuid = File.ReadAllText(Path.Combine(offline.Storage, "offline-account.uuid"));
        Assert.Contains("Profile: " + Ledger.ProfileKey("offline:" + uuid, "Player"), first);
        Assert.Contains("Profile: " + Ledger.ProfileKey("offline:" + uuid, "Player"), offline.Run("bm_status\n", ""));
    }
}
