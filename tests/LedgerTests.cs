/*
 * Tests the file-backed Ledger directly. Each Open takes a directory and a profile key, holds an
 * exclusive lock until disposed, and replays snapshot and journal into State. Earn,
 * ClaimCelebration and SetSetting each commit a numbered transaction. The tests reopen the ledger
 * between using blocks to see what persisted, damage files to check recovery, and cover import,
 * reset, the outbox and the offline identity. TempRoot gives each test instance its own folder,
 * deleted in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using Xunit;
using static BeyondMastery.Tests.RuleData;

namespace BeyondMastery.Tests
{
    public sealed class LedgerTests : IDisposable
    {
        readonly TempRoot root = new TempRoot();
        /// <summary>
        /// Two profile keys that differ only in account, for grants and backups that belong
        /// elsewhere.
        /// </summary>
        static readonly string Me = Ledger.ProfileKey("steam:1", "p");
        static readonly string Other = Ledger.ProfileKey("steam:2", "p");

        public void Dispose() => root.Dispose();

        Ledger Open(string profile = null, string dir = null) => new Ledger(dir ?? root.Path, profile ?? Me);
        /// <summary>
        /// Grants for Me, by default all in run-1, so the collective-branch rules apply between
        /// them.
        /// </summary>
        static Grant Mine(string survivor, string challenge, string run = "run-1") => MakeGrant(Me, survivor, challenge, run);

        [Fact]
        public void Ledger_RecoversFromJournalAndCompactsIntoSnapshots()
        {
            using (var l = Open())
            {
                Assert.True(l.Earn(Mine("commando", "voidling")));
                // A duplicate grant or a second celebration claim returns false rather than
                // throwing; a celebration for an unearned achievement is refused.
                Assert.False(l.Earn(Mine("commando", "voidling")));
                Assert.True(l.ClaimCelebration(Catalogue.Achievement("commando", "voidling")));
                Assert.False(l.ClaimCelebration(Catalogue.Achievement("commando", "voidling")));
                Assert.False(l.ClaimCelebration(Catalogue.Achievement("commando", "false_son")));
            }
            using (var l = Open())
            {
                Assert.Equal(new[] { Catalogue.Achievement("commando", "voidling") }, l.State.Grants.Keys);
                Assert.Single(l.State.DeliveryClaims);
                // Earn and the claim used sequences 1 and 2, so 34 settings take the sequence from
                // 3 to 36.
                for (var i = 0; i < 34; i++) l.SetSetting("k" + i, "v" + i); // sequences 3..36
            }
            string dir;
            using (var l = Open())
            {
                dir = l.DirectoryPath;
                Assert.Equal((36L, 34), (l.State.Sequence, l.State.Settings.Count));
                // The journal holds under 16 lines at sequence 36, so older transactions were
                // compacted into snapshots.
                Assert.True(File.ReadAllLines(Path.Combine(dir, "journal.v1")).Length < 16);
            }
            // Without the journal the latest snapshot (sequence 32) stands; without that, the one before it.
            File.Delete(Path.Combine(dir, "journal.v1"));
            // Without the journal, state comes from the latest snapshot, at 32.
            using (var l = Open()) Assert.Equal(32L, l.State.Sequence);
            File.WriteAllText(Path.Combine(dir, "snapshot.v1"), "torn");
            // A torn snapshot.v1 falls back to the previous snapshot at 16, which still holds the
            // grant from sequence 1.
            using (var l = Open())
            {
                Assert.Equal(16L, l.State.Sequence);
                Assert.Single(l.State.Grants);
            }
        }

        [Fact]
        public void Ledger_KeepsTheGoodStateBeforeADamagedJournalTail()
        {
            string journal;
            using (var l = Open())
            {
                l.Earn(Mine("commando", "voidling"));
                journal = Path.Combine(l.DirectoryPath, "journal.v1");
            }
            // Appends, after the good transaction, a line whose payload cannot decode.
            File.AppendAllText(journal, "0123|not-base64\n");
            using (var l = Open())
            {
                Assert.Single(l.State.Grants);
                Assert.True(l.Earn(Mine("commando", "false_son")));
            }
            // The bad tail moved to a .damaged file and was cut from the journal, so the new
            // commit landed after good data and the next open sees both grants.
            Assert.Contains("not-base64", File.ReadAllText(journal + ".damaged"));
            Assert.DoesNotContain("not-base64", File.ReadAllText(journal));
            using (var l = Open()) Assert.Equal(2, l.State.Grants.Count);
        }

        [Fact]
        public void Ledger_RefusesUnreadableOrFutureStateAndReleasesTheLock()
        {
            string dir;
            using (var l = Open()) dir = l.DirectoryPath;
            var snapshot = Path.Combine(dir, "snapshot.v1");
            File.WriteAllText(snapshot, "garbage");
            // A garbage snapshot with nothing to fall back on is refused, not read as empty, and
            // is left unchanged on disk.
            Assert.Throws<InvalidDataException>(() => Open());
            Assert.Throws<InvalidDataException>(() => Open()); // not an IOException: the failed open let go of the lock
            Assert.Equal("garbage", File.ReadAllText(snapshot));

            // A correctly hashed snapshot with schema 2 decodes but is refused with
            // NotSupportedException rather than InvalidDataException.
            var raw = Codec.Encode(new LedgerState { Profile = Me, Schema = 2 });
            File.WriteAllText(snapshot, Codec.Hash(raw) + "|" + Convert.ToBase64String(raw));
            Assert.Throws<NotSupportedException>(() => Open());
        }

        [Fact]
        public void Ledger_HoldsAnExclusiveLockWhileOpen()
        {
            // A second open while the first is held throws IOException; after disposal the profile
            // opens again.
            using (Open()) Assert.Throws<IOException>(() => Open());
            using (Open()) { }
        }

        [Fact]
        public void Earn_ChecksIdentityAndTheRunsCollectiveBranch()
        {
            using var l = Open();
            // A grant must belong to this profile, its achievement and entitlement ids must equal
            // those derived from its survivor and challenge, and a collective grant needs a run
            // id.
            Assert.Throws<InvalidDataException>(() => l.Earn(MakeGrant(Other, "commando", "voidling")));
            var wrongId = Mine("commando", "voidling"); wrongId.Id = Catalogue.Achievement("huntress", "voidling");
            Assert.Throws<InvalidDataException>(() => l.Earn(wrongId));
            var wrongReward = Mine("commando", "voidling"); wrongReward.Entitlement = Catalogue.Entitlement("commando", "false_son");
            Assert.Throws<InvalidDataException>(() => l.Earn(wrongReward));
            Assert.Throws<InvalidDataException>(() => l.Earn(Mine("commando", "collective_reject", run: "")));
            Assert.Empty(l.State.Grants);

            // In run-1, collective_accept blocks collective_reject for any survivor and blocks the
            // capstone, while other challenges still grant. Run-2 is free to take reject and then
            // the capstone.
            Assert.True(l.Earn(Mine("commando", "collective_accept", "run-1")));
            Assert.Throws<InvalidDataException>(() => l.Earn(Mine("huntress", "collective_reject", "run-1")));
            Assert.Throws<InvalidDataException>(() => l.Earn(Mine("commando", "all_major_bosses", "run-1")));
            Assert.True(l.Earn(Mine("huntress", "voidling", "run-1")));
            Assert.True(l.Earn(Mine("huntress", "collective_reject", "run-2")));
            Assert.True(l.Earn(Mine("huntress", "all_major_bosses", "run-2")));

            // A grant already held still records the branch its new run took.
            Assert.False(l.Earn(Mine("commando", "collective_accept", "run-3")));
            // The held accept grant returned false yet recorded run-3's decision, so reject is
            // refused in run-3.
            Assert.Throws<InvalidDataException>(() => l.Earn(Mine("commando", "collective_reject", "run-3")));
            Assert.Equal("collective_accept", l.State.Decisions["run-3"]);
        }

        [Fact]
        public void Import_MergesSilentlyButRefusesOtherGenerationsLineagesAndProfiles()
        {
            var backup = Path.Combine(root.Path, "backup.v1");
            using (var l = Open(dir: Path.Combine(root.Path, "a")))
            {
                l.Earn(Mine("commando", "collective_reject", "run-1"));
                l.Export(backup);
                // Export refuses to overwrite an existing file.
                Assert.Throws<IOException>(() => l.Export(backup));
            }
            using (var l = Open(dir: Path.Combine(root.Path, "b")))
            {
                // Import into an empty ledger merges silently: provenance marks the grant
                // imported, no celebration can be claimed, and the run decision comes along.
                l.Import(backup);
                var g = Assert.Single(l.State.Grants.Values);
                Assert.Equal("imported:encounter", g.Provenance);
                Assert.False(l.ClaimCelebration(g.Id));
                Assert.Equal("collective_reject", l.State.Decisions["run-1"]);
            }
            using (var l = Open(dir: Path.Combine(root.Path, "c")))
            {
                l.Earn(Mine("huntress", "collective_accept", "run-1"));
                // Ledger c decided run-1 as accept, which clashes with the backup's reject for the
                // same run, so the import is refused and c keeps its single grant.
                Assert.Throws<InvalidDataException>(() => l.Import(backup));
                Assert.Single(l.State.Grants);
            }
            using (var l = Open(dir: Path.Combine(root.Path, "d")))
            {
                l.Reset("RESET " + Me);
                // After a reset this ledger's generation no longer matches the backup's, so the
                // import fails.
                Assert.Throws<InvalidDataException>(() => l.Import(backup));
            }
            using (var l = Open(Other, Path.Combine(root.Path, "e")))
            {
                // The backup was made for Me, not Other.
                Assert.Throws<InvalidDataException>(() => l.Import(backup));
            }
        }

        [Fact]
        public void Reset_NeedsTheExactConfirmationThenStartsANewGeneration()
        {
            using var l = Open();
            l.Earn(Mine("commando", "voidling"));
            l.ClaimCelebration(Catalogue.Achievement("commando", "voidling"));
            // Plain RESET is refused; the confirmation must include the profile key.
            Assert.Throws<InvalidOperationException>(() => l.Reset("RESET"));
            Assert.Single(l.State.Grants);

            // The new generation clears grants and celebrations, so the same grant can be earned
            // and celebrated again.
            l.Reset("RESET " + Me);
            Assert.Equal(1, l.State.Generation);
            Assert.Empty(l.State.Grants);
            Assert.True(l.Earn(Mine("commando", "voidling")));
            Assert.True(l.ClaimCelebration(Catalogue.Achievement("commando", "voidling")));
        }

        [Fact]
        public void Outbox_QueuesEachGrantOnceUntilAcknowledgedWithinItsBound()
        {
            using var l = Open();
            var mine = MakeGrant("steam:10", "commando", "voidling");
            var theirs = MakeGrant("steam:20", "huntress", "voidling");
            DurableOutbox.Enqueue(l, mine);
            var sequence = l.State.Sequence;
            // Enqueueing the same grant again commits nothing, as the unchanged sequence shows.
            DurableOutbox.Enqueue(l, mine);
            Assert.Equal(sequence, l.State.Sequence);
            DurableOutbox.Enqueue(l, theirs);

            Assert.Equal(mine.Id, Assert.Single(DurableOutbox.ForPlayer(l, "steam:10")).Id);
            DurableOutbox.Acknowledge(l, mine);
            Assert.Empty(DurableOutbox.ForPlayer(l, "steam:10"));
            Assert.Single(DurableOutbox.ForPlayer(l, "steam:20"));
            l.Dispose();
            // Acknowledgement removes only that grant and persists across reopening; the other
            // player's entry remains.
            using (var reopened = Open()) Assert.Single(DurableOutbox.ForPlayer(reopened, "steam:20"));

            // Fill the bound in memory (512 real commits would be slow), using the real entry's prefix.
            using var full = Open(dir: Path.Combine(root.Path, "full"));
            DurableOutbox.Enqueue(full, mine);
            // Outbox entries are keys in State.Unknown that end in 64 characters after a shared
            // prefix; new suffixes on that prefix fill the bound to 512 entries with no commits.
            var prefix = full.State.Unknown.Keys.Single()[..^64];
            for (var i = 1; i < 512; i++) full.State.Unknown[prefix + i] = "";
            var next = MakeGrant("steam:10", "commando", "false_son");
            // With 512 entries held, a new grant is refused with InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => DurableOutbox.Enqueue(full, next));
        }

        [Fact]
        public void OfflineIdentity_IsCreatedOnceAndNeverSilentlyReplaced()
        {
            var first = OfflineIdentity.LoadOrCreate(root.Path);
            Assert.StartsWith("offline:", first);
            // The id is offline: followed by a GUID, and a second call returns the value already
            // stored.
            Assert.True(Guid.TryParse(first["offline:".Length..], out _));
            Assert.Equal(first, OfflineIdentity.LoadOrCreate(root.Path));

            File.WriteAllText(Path.Combine(root.Path, "offline-account.uuid"), "not-a-guid");
            // A file that does not hold a GUID throws instead of being replaced with a new
            // identity.
            Assert.Throws<InvalidDataException>(() => OfflineIdentity.LoadOrCreate(root.Path));
        }
    }
}
