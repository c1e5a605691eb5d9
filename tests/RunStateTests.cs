/*
 * Tests the run rules through RunState, MeridianProgress and Checkpoints, using the RuleData
 * builders. NewRun binds p1 to commando and p2 to huntress on Monsoon. Ev makes complete Karma 8
 * evidence stamped with the run's id and timeline. Each test builds its own runs, feeds evidence
 * to Resolve and ends runs with Finish. It checks the grants returned and what the run keeps in
 * Evidence, Branch and Count. Checkpoint tests round-trip a run through Checkpoints.Save,
 * Codec.Decode and Checkpoints.Restore.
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
    public class RunStateTests
    {
        [Fact]
        public void Resolve_GrantsBoundParticipantsOnceAndStoresACleanCopy()
        {
            var run = NewRun();
            run.Bind("p1", "huntress"); // the first binding wins
            // A key containing a space and '!' is rejected with ArgumentException, not stored.
            Assert.Throws<ArgumentException>(() => run.Bind("p3", "bad key!"));

            // p1 is listed twice and stranger was never bound, so exactly one grant comes back:
            // for p1, with the survivor from p1's first binding, commando.
            var e = Ev(run, "voidling", "p1", "p1", "stranger");
            var grant = Assert.Single(run.Resolve(e));
            Assert.Equal(("p1", "commando", "voidling"), (grant.Player, grant.Survivor, grant.Challenge));
            Assert.Equal(Catalogue.Achievement("commando", "voidling"), grant.Id);
            Assert.Equal("BeyondMastery.reward.commando.void_ascendant.v1", grant.Entitlement);
            Assert.Equal((run.Id, run.Timeline, "encounter"), (grant.Run, grant.Timeline, grant.Provenance));
            Assert.Equal(e.Encounter, Assert.Single(grant.Proof).Encounter);

            // The stored copy lists p1 once with stranger removed. Changing e.Phases afterwards
            // leaves the stored Phases as they were, so Resolve keeps its own copy rather than the
            // caller's arrays.
            var stored = Assert.Single(run.Evidence);
            Assert.Equal(new[] { "p1" }, stored.Participants);
            e.Phases[0] = "tampered";
            Assert.Equal("Phase1", stored.Phases[0]);

            // The same encounter again is a duplicate; evidence of another run or timeline and the
            // capstone (only Finish grants it) are refused and not stored.
            Assert.Empty(run.Resolve(e));
            // Each copy differs from the live run in only Run or Timeline, so these refusals rest
            // on those two fields alone.
            var otherRun = Ev(run, "false_son", "p1"); otherRun.Run = "elsewhere";
            var otherTimeline = Ev(run, "false_son", "p1"); otherTimeline.Timeline = "elsewhere";
            Assert.Empty(run.Resolve(otherRun));
            Assert.Empty(run.Resolve(otherTimeline));
            Assert.Empty(run.Resolve(Ev(run, "all_major_bosses", "p1")));
            // Only the first voidling evidence is stored: the duplicate and the three refused
            // items add nothing.
            Assert.Single(run.Evidence);
        }

        [Fact]
        public void Resolve_CollectiveBranchesExcludeEachOther()
        {
            var run = NewRun();
            // Once the accept branch is taken, reject evidence grants nothing, is not stored, and
            // Branch stays on accept.
            Assert.Single(run.Resolve(Ev(run, "collective_accept", "p1")));
            Assert.Empty(run.Resolve(Ev(run, "collective_reject", "p1", "p2")));
            Assert.Equal("collective_accept", run.Branch);
            Assert.DoesNotContain(run.Evidence, x => x.Challenge == "collective_reject");

            var other = NewRun();
            // In the reverse order, both bound players get reject grants. Accept afterwards grants
            // nothing, so p2's count stays at 1.
            Assert.Equal(2, other.Resolve(Ev(other, "collective_reject", "p1", "p2")).Count);
            Assert.Empty(other.Resolve(Ev(other, "collective_accept", "p1")));
            Assert.Equal(1, other.Count("p2"));
        }

        [Fact]
        public void Resolve_KeepsNonQualifyingEvidenceWithoutGranting()
        {
            var run = NewRun();
            // Karma 7 evidence is kept in Evidence but grants nothing. The same challenge at Karma
            // 8 then grants p1 once.
            var karma7 = Ev(run, "mithrix_karma8", "p1"); karma7.Karma = 7;
            Assert.Empty(run.Resolve(karma7));
            Assert.Single(run.Evidence);
            Assert.Equal(0, run.Count("p1"));
            Assert.Single(run.Resolve(Ev(run, "mithrix_karma8", "p1")));
            Assert.Equal(1, run.Count("p1"));

            var rainstorm = NewRun("Rainstorm");
            // On Rainstorm difficulty, qualifying evidence is still stored but grants nothing.
            Assert.Empty(rainstorm.Resolve(Ev(rainstorm, "voidling", "p1")));
            Assert.Single(rainstorm.Evidence);
        }

        [Fact]
        public void Resolve_ThrowsAtTheEvidenceBoundInsteadOfDropping()
        {
            var run = NewRun();
            // Every Ev has a fresh Encounter id, so each voidling repeat adds a record. That fills
            // the store at 512, and the next Resolve throws rather than dropping evidence.
            for (var i = 0; i < 512; i++) run.Resolve(Ev(run, "voidling", "p1"));
            Assert.Throws<InvalidOperationException>(() => run.Resolve(Ev(run, "false_son", "p1")));
            Assert.Equal(512, run.Evidence.Count);
        }

        [Fact]
        public void Finish_GrantsCapstoneOnlyForAllEightPlusVictory()
        {
            var run = NewRun();
            ResolveAllEight(run, "p1");
            // p2 gets seven of the eight, skipping collective_reject, giving counts 8 and 7. Only
            // p1, with all eight, should earn the capstone.
            foreach (var key in Catalogue.Required.Where(k => k != "collective_reject")) run.Resolve(Ev(run, key, "p2"));
            Assert.Equal((8, 7), (run.Count("p1"), run.Count("p2")));

            // The capstone's proof follows Catalogue.Required order. Once the run is Ended, a
            // second Finish or a later Resolve returns nothing.
            var capstone = Assert.Single(run.Finish(true));
            Assert.Equal(("p1", "all_major_bosses"), (capstone.Player, capstone.Challenge));
            Assert.Equal(Catalogue.Entitlement("commando", "all_major_bosses"), capstone.Entitlement);
            Assert.Equal(Catalogue.Required, capstone.Proof.Select(p => p.Challenge));
            Assert.True(run.Ended && run.Victory);
            Assert.Empty(run.Finish(true));
            Assert.Empty(run.Resolve(Ev(run, "voidling", "p1")));

            // A lost run ends without a capstone even with all eight resolved.
            var lost = NewRun(); ResolveAllEight(lost, "p1");
            Assert.Empty(lost.Finish(false));
            Assert.True(lost.Ended);

            // Eclipse8 in EclipseRun mode qualifies for the capstone. Rainstorm difficulty and
            // InfiniteTowerRun mode do not.
            var eclipse = NewRun("Eclipse8"); eclipse.Mode = "EclipseRun"; ResolveAllEight(eclipse, "p1");
            Assert.Single(eclipse.Finish(true));

            var rainstorm = NewRun("Rainstorm"); ResolveAllEight(rainstorm, "p1");
            Assert.Empty(rainstorm.Finish(true));

            var simulacrum = NewRun(); simulacrum.Mode = "InfiniteTowerRun"; ResolveAllEight(simulacrum, "p1");
            Assert.Empty(simulacrum.Finish(true));

            // Acceptance forbids the capstone even where the stored branch was set outside Resolve
            // (a restored checkpoint, for instance).
            var accepted = NewRun(); ResolveAllEight(accepted, "p1"); accepted.Branch = "collective_accept";
            Assert.Empty(accepted.Finish(true));
        }

        [Fact]
        public void Meridian_CompletesOnceOnlyAfterPhasesInStrictOrder()
        {
            var run = NewRun();
            var m = new MeridianProgress(); m.Players.Add("p1");
            // A repeated phase 1 is allowed, and Observe returns false for every phase. The clear
            // only comes out of Complete, which turns the progress into false_son evidence for the
            // given run.
            foreach (var phase in new[] { 1, 1, 2, 3 }) Assert.False(m.Observe(phase));
            var e = m.Complete(run, "meridian");
            Assert.Equal(("false_son", run.Id, run.Timeline), (e.Challenge, e.Run, e.Timeline));
            Assert.Single(run.Resolve(e));
            // A second Complete returns null, so the clear is handed out once.
            Assert.Null(m.Complete(run, "meridian"));

            // A skipped phase fails for good, even if the phases start over.
            foreach (var phases in new[] { new[] { 1, 3 }, new[] { 1, 3, 0, 1, 2, 3 } })
            {
                var skipped = new MeridianProgress();
                foreach (var phase in phases) skipped.Observe(phase);
                Assert.Null(skipped.Complete(NewRun(), "meridian"));
            }

            // An ended run does not use up the clear: the next live run still gets it.
            var late = new MeridianProgress();
            foreach (var phase in new[] { 1, 2, 3 }) late.Observe(phase);
            var ended = NewRun(); ended.Finish(false);
            // Complete on an ended run returns null but keeps the progress, so the next live run
            // still receives the evidence.
            Assert.Null(late.Complete(ended, "meridian"));
            Assert.NotNull(late.Complete(NewRun(), "meridian"));
        }

        [Fact]
        public void Checkpoint_RestoreForksANewTimelineUnderTheSavedCheckpoint()
        {
            var run = NewRun();
            var before = Ev(run, "voidling", "p1");
            run.Resolve(before);
            // Save stamps a checkpoint id. Restore keeps the run id, records that checkpoint as
            // its parent and starts a new timeline, carrying over p1's single grant.
            var data = Checkpoints.Save(run);
            var saved = Codec.Decode<RunState>(data);
            var restored = Checkpoints.Restore(data);

            Assert.NotEqual("", saved.Checkpoint);
            Assert.Equal(saved.Checkpoint, restored.ParentCheckpoint);
            Assert.Equal(run.Id, restored.Id);
            Assert.NotEqual(run.Timeline, restored.Timeline);
            Assert.Equal(1, restored.Count("p1"));
            // Evidence from the abandoned timeline is refused; the new timeline accepts it.
            Assert.Empty(restored.Resolve(Ev(run, "false_son", "p1")));
            Assert.Single(restored.Resolve(Ev(restored, "false_son", "p1")));

            var ended = NewRun(); ended.Finish(false);
            // Ended runs cannot be restored, and neither can a run whose Rules was changed to
            // custom.v2; both throw InvalidDataException.
            Assert.Throws<InvalidDataException>(() => Checkpoints.Restore(Checkpoints.Save(ended)));
            var foreign = NewRun(); foreign.Rules = "custom.v2";
            Assert.Throws<InvalidDataException>(() => Checkpoints.Restore(Checkpoints.Save(foreign)));
        }
    }
}
