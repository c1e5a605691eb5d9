/*
 * Drives the ledger through console commands of the game program. It covers restoring grants on a
 * new sign-in, export and import between profiles, a grant held back while another session owns
 * the ledger, reset, and run checkpoints. Play instances that share Storage act as separate
 * sessions on one profile directory. Exported reads a ledger back by running bm_export and
 * decoding the file it writes.
 */
using System;
using System.IO;
using System.Linq;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using Xunit;

namespace BeyondMastery.Tests;

/// <summary>Jobs 6, 8, 9, 10 and 17 through the stand-in game program.</summary>
public class LedgerCommandTests
{
    static readonly string Earned = "Achievement unlocked: Beyond Mastery: Commando / Challenge 1";
    static readonly string Mithrix = "survivor Commando\nrun Monsoon\n" + Play.Mithrix;
    /// <summary>
    /// The profile directory name comes from the platform account and the profile name, so the
    /// tests can reach its journal and pass it to bm_reset.
    /// </summary>
    static readonly string Profile = Ledger.ProfileKey("steam:" + Play.Steam, "Player");
    static readonly string Id = Catalogue.Achievement("ror2.commando", "mithrix_karma8");

    static LedgerState Exported(Play play, string args = "--steam " + Play.Steam)
    {
        var file = Path.Combine(play.Game, Guid.NewGuid().ToString("N"));
        play.Run("bm_export " + file + "\n", args);
        // The exported file is a hash, a bar and base64; field 1 is the encoded ledger state.
        return Codec.Decode<LedgerState>(Convert.FromBase64String(File.ReadAllText(file).Trim().Split('|')[1]));
    }

    [Fact]
    public void RestoreProjectsGrantsSilentlyEvenWithADamagedJournalTail()
    {
        var first = new Play();
        Assert.Equal(1, Play.Count(first.Run(Mithrix), Earned));
        // Appends a line that cannot be a valid transaction; recovery must still keep the earlier
        // grant.
        File.AppendAllText(Path.Combine(first.Storage, Profile, "journal.v1"), "0badc0de|not a transaction\n");
        var output = new Play(first.Storage).Run("profile\n");
        Assert.Contains("achievement " + Id, output);
        // The grant comes back to the profile but is not announced again.
        Assert.DoesNotContain(Earned, output);
    }

    [Fact]
    public void ImportMergesTheSameProfileAndRefusesAnotherGenerationOrProfile()
    {
        var source = new Play();
        source.Run(Mithrix + "bm_export " + Path.Combine(source.Game, "backup") + "\n");
        var backup = Path.Combine(source.Game, "backup");
        var target = new Play();
        var output = target.Run("bm_import " + backup + "\nprofile\n");
        Assert.Contains("achievement " + Id, output);
        Assert.DoesNotContain(Earned, output);
        Assert.Equal("imported:encounter", Exported(target).Grants[Id].Provenance);
        // The same backup is refused for another profile name. After a reset the generation
        // differs, so an older backup cannot bring grants back.
        Assert.Contains("Invalid profile transaction", new Play().Run("bm_import " + backup + "\n", "--steam " + Play.Steam + " --profile Other"));
        var reset = new Play();
        Assert.Contains("Reset generation differs; refusing backup resurrection", reset.Run($"bm_reset {Profile} CONFIRM\nbm_import {backup}\n"));
    }

    [Fact]
    public void PendingGrantWaitsForTheLedgerExportsAndCommitsOnRetry()
    {
        var holder = new Play();
        var other = new Play(holder.Storage);
        var pending = Path.Combine(other.Game, "pending");
        // The first session holds the ledger, so the second earns Mithrix but cannot commit; the
        // grant is exported from the pending store.
        using var first = holder.Open().Send("bm_status\n").WaitFor("Profile: ");
        using var second = other.Open().Send(Mithrix + "bm_export_pending " + pending + "\nprofile\n").WaitFor("> profile");
        Assert.Contains("Progress not saved; pending retry: Ledger unavailable", second.Output);
        Assert.Equal(Id, Assert.Single(Codec.Decode<Grant[]>(File.ReadAllBytes(pending))).Id);
        first.Quit();
        // After the holder quits, the wait gives the retry its chance: the grant commits and is
        // announced exactly once.
        var output = second.Send("wait 11\nprofile\n").Quit();
        Assert.Equal(1, Play.Count(output, Earned));
        Assert.Contains("achievement " + Id, output.Substring(output.LastIndexOf("> profile")));
    }

    [Fact]
    public void ResetNeedsTheExactHashAndConfirmThenRelocks()
    {
        var play = new Play();
        // A wrong hash and a missing CONFIRM each fail; only the exact pair clears the profile.
        var output = play.Run(Mithrix + "bm_reset wrong CONFIRM\nbm_reset " + Profile + "\nbm_reset " + Profile + " CONFIRM\nprofile\n");
        Assert.Contains("Use bm_status and confirm the exact profile hash", output);
        Assert.Equal(2, Play.Count(output, "Command failed"));
        Assert.Contains("Profile Player: 0 achievements, 0 unlockables", output);
        var state = Exported(play);
        // Reset moves the ledger to generation 1 with no grants.
        Assert.Equal((1, 0), (state.Generation, state.Grants.Count));
    }

    [Fact]
    public void CheckpointKeepsEvidenceAcrossLoadAndRejectsADamagedOne()
    {
        var play = new Play();
        var save = Path.Combine(play.Game, "save"); var again = Path.Combine(play.Game, "again");
        play.Run(Mithrix + "save " + save + "\n");
        play.Run("load " + save + "\nsave " + again + "\n");
        // The checkpoint's mod line is tab separated, and its third field is base64 of the encoded
        // run state.
        RunState Saved(string file) => Codec.Decode<RunState>(Convert.FromBase64String(File.ReadAllLines(file).Single(l => l.StartsWith("mod\t")).Split('\t')[2]));
        var before = Saved(save); var after = Saved(again);
        // Loading and saving again keeps the run id, records the loaded checkpoint as parent and
        // starts a new timeline.
        Assert.Equal((before.Id, before.Checkpoint), (after.Id, after.ParentCheckpoint));
        Assert.NotEqual(before.Timeline, after.Timeline);
        Assert.Equal("mithrix_karma8", Assert.Single(after.Evidence).Challenge);
        // Replaces the encoded state with other base64 text, so the checkpoint no longer decodes
        // as a run state.
        File.WriteAllLines(save, File.ReadAllLines(save).Select(l => l.StartsWith("mod\t") ? l.Substring(0, l.LastIndexOf('\t') + 1) + "bm90IGEgY2hlY2twb2ludA==" : l));
        var output = play.Run("load " + save + "\nbm_status\nprofile\n");
        // A rejected checkpoint leaves the permanent grants in place.
        Assert.Contains("Run checkpoint rejected; permanent grants retained", output);
        Assert.Contains("achievement " + Id, output);
    }
}
