/*
 * Tests the route guide. GuideEngine.Evaluate takes a run, a player id, the observed route, a
 * guide of edges and a disclosure level, and returns a status, a count, a next step and a
 * prerequisite. Early returns cover a missing or finished run and a non-qualifying ruleset.
 * Otherwise one-way exits, Moon karma and the Harvester phase take precedence over edge selection.
 * Disclosure decides whether an edge gives its action, its details or only its hint.
 */
using BeyondMastery.Core;
using Xunit;
using static BeyondMastery.Tests.RuleData;

namespace BeyondMastery.Tests
{
    public class GuideTests
    {
        /// <summary>
        /// One edge per challenge. Only Action and Details vary, so each assertion can tell which
        /// edge and which text field was chosen.
        /// </summary>
        static GuideEdge Edge(string challenge, string source, string action, string details) => new GuideEdge
        {
            Id = challenge + ".route", Challenge = challenge, Source = source, Destination = challenge + ".arena",
            Interaction = "interact", Hint = challenge + " hint", Details = details, Action = action,
            Prerequisites = new string[0], Recovery = new string[0], CostSource = null
        };

        /// <summary>
        /// The Mithrix edge has no action, so at full disclosure it falls back to its details.
        /// </summary>
        static readonly GuideDefinition Guide = new GuideDefinition
        {
            Edges = new[]
            {
                Edge("voidling", "voidraid", "voidling action", "voidling details"),
                Edge("mithrix_karma8", "moon2", null, "mithrix details"),
                Edge("false_son", "meridian", "false_son action", "false_son details"),
            }
        };

        /// <summary>
        /// Disclosure defaults to 2, the level at which an edge's action is returned.
        /// </summary>
        static GuideAdvice Eval(RunState run, ObservedRoute state, int disclosure = 2) => GuideEngine.Evaluate(run, "p1", state, Guide, disclosure);

        [Fact]
        public void Evaluate_EarlyReturnsNeedNoRouteState()
        {
            // With no run, the result is temporarily unavailable with a zero count, even though
            // the guide is also null.
            var none = GuideEngine.Evaluate(null, "p1", null, null, 2);
            Assert.Equal((RouteAvailability.TemporarilyUnavailable, 0), (none.Status, none.Count));

            // A lost run with all eight still counts 8 but is impossible; the text keeps permanent
            // grants apart from the ended attempt.
            var lost = NewRun(); ResolveAllEight(lost, "p1"); lost.Finish(false);
            var a = Eval(lost, null);
            Assert.Equal((RouteAvailability.Impossible, 8), (a.Status, a.Count));
            Assert.Equal("This attempt ended. Permanent achievements remain earned.", a.Next);

            var won = NewRun(); ResolveAllEight(won, "p1"); won.Finish(true);
            Assert.Equal("Attempt complete.", Eval(won, null).Next);

            // Taking the accept branch makes the standard challenge impossible for this run.
            var accepted = NewRun(); accepted.Resolve(Ev(accepted, "collective_accept", "p1"));
            Assert.Equal(RouteAvailability.Impossible, Eval(accepted, null).Status);

            var rainstorm = NewRun("Rainstorm");
            a = Eval(rainstorm, null);
            Assert.Equal((RouteAvailability.Impossible, "This ruleset does not qualify for the standard challenge."), (a.Status, a.Next));

            var fresh = NewRun();
            // At disclosure 0 the overall goal is given without consulting any route.
            a = Eval(fresh, null, disclosure: 0);
            Assert.Equal((RouteAvailability.Ready, "Complete all eight major encounters, then win."), (a.Status, a.Next));

            var eight = NewRun(); ResolveAllEight(eight, "p1");
            a = Eval(eight, null);
            Assert.Equal((RouteAvailability.Ready, 8, "Eight complete. Reach a victorious ending."), (a.Status, a.Count, a.Next));
        }

        [Fact]
        public void Evaluate_OneWayExitWithoutPageBlocksTheRoute()
        {
            var run = NewRun();
            // At the lunar exit with the page consumed, the status is Recoverable and the
            // prerequisite warns before committing.
            var a = Eval(run, new ObservedRoute { Scene = "moon2", Karma = 8, AtLunarExit = true, ReincarnationConsumed = true });
            Assert.Equal(RouteAvailability.Recoverable, a.Status);
            Assert.Equal("Obtain a usable Reincarnation page before this one-way exit.", a.Next);
            Assert.Equal("The page is consumed; check recovery before committing.", a.Prerequisite);

            // With CanRecover false, the same consumed page becomes MissingPrerequisite.
            a = Eval(run, new ObservedRoute { AtHarvesterExit = true, ReincarnationConsumed = true, CanRecover = false });
            Assert.Equal(RouteAvailability.MissingPrerequisite, a.Status);

            // A Harvester exit without a ready page is a missing prerequisite; at disclosure 1
            // both texts use vaguer wording.
            a = Eval(run, new ObservedRoute { AtHarvesterExit = true }, disclosure: 1);
            Assert.Equal(RouteAvailability.MissingPrerequisite, a.Status);
            Assert.Equal(("Restore the continuation prerequisite before leaving.", "The required page is not ready."), (a.Next, a.Prerequisite));

            // Once the page is ready the exit no longer blocks, and edge selection gives voidling,
            // the first unfinished edge.
            a = Eval(run, new ObservedRoute { AtHarvesterExit = true, ReincarnationReady = true });
            Assert.Equal((RouteAvailability.Ready, "voidling action"), (a.Status, a.Next));
        }

        [Fact]
        public void Evaluate_PicksActiveEdgeThenSceneEdgeThenAnyMissingEdge()
        {
            var run = NewRun();
            // An active challenge outranks the scene. On meridian the Mithrix edge is chosen, and
            // its details are shown since it has no action.
            Assert.Equal("mithrix details", Eval(run, new ObservedRoute { Scene = "meridian", ActiveChallenge = "mithrix_karma8" }).Next);
            Assert.Equal("false_son action", Eval(run, new ObservedRoute { Scene = "meridian" }).Next);
            // No edge starts at lobby, so the first unfinished edge in guide order is used.
            Assert.Equal("voidling action", Eval(run, new ObservedRoute { Scene = "lobby" }).Next);
            Assert.Equal("false_son hint", Eval(run, new ObservedRoute { Scene = "meridian" }, disclosure: 1).Next);

            // A finished active challenge no longer steers; a finished scene edge falls through too.
            run.Resolve(Ev(run, "false_son", "p1"));
            // False Son is finished, so neither its active flag nor its meridian scene steers the
            // guide any more.
            Assert.Equal("voidling action", Eval(run, new ObservedRoute { Scene = "meridian", ActiveChallenge = "false_son" }).Next);

            run.Resolve(Ev(run, "voidling", "p1"));
            run.Resolve(Ev(run, "mithrix_karma8", "p1"));
            var a = Eval(run, new ObservedRoute { Scene = "lobby" });
            // All three guide edges are finished: count 3 and a generic step.
            Assert.Equal((RouteAvailability.Ready, 3, "Follow an available route to a remaining encounter."), (a.Status, a.Count, a.Next));

            // An unfinished Harvester second phase takes precedence over edge choice; disclosure 1
            // drops the boss name.
            a = Eval(run, new ObservedRoute { Scene = "lobby", HarvesterSecondPhase = true });
            Assert.Equal("Defeat the second Harvester phase.", a.Next);
            Assert.Equal("Finish the encounter's remaining phase.", Eval(run, new ObservedRoute { HarvesterSecondPhase = true }, disclosure: 1).Next);
        }

        [Fact]
        public void Evaluate_Moon2NeedsKarmaBeforeMithrixAndWarnsOfTheFrogAfter()
        {
            var run = NewRun();
            // On moon2 before Mithrix, Karma 7 makes the karma rule the prerequisite, and the frog
            // cost is not shown.
            var a = Eval(run, new ObservedRoute { Scene = "moon2", Karma = 7, FrogCost = "Costs 10 Lunar Coins" });
            Assert.Equal(RouteAvailability.MissingPrerequisite, a.Status);
            Assert.Equal("mithrix details", a.Next);
            Assert.Equal("Karma must be enabled and at least 8 before Mithrix begins.", a.Prerequisite);

            a = Eval(run, new ObservedRoute { Scene = "moon2", Karma = 8, FrogCost = "Costs 10 Lunar Coins" });
            Assert.Equal((RouteAvailability.Ready, null), (a.Status, a.Prerequisite));

            run.Resolve(Ev(run, "mithrix_karma8", "p1"));
            // After Mithrix, karma no longer matters and the frog cost becomes the prerequisite.
            // At disclosure 1 it becomes a generic warning, and without a frog cost, or off moon2,
            // there is none.
            a = Eval(run, new ObservedRoute { Scene = "moon2", Karma = 0, FrogCost = "Costs 10 Lunar Coins" });
            Assert.Equal((RouteAvailability.Ready, "Costs 10 Lunar Coins"), (a.Status, a.Prerequisite));
            a = Eval(run, new ObservedRoute { Scene = "moon2", FrogCost = "Costs 10 Lunar Coins" }, disclosure: 1);
            Assert.Equal("Use the onward route; avoid ending this attempt.", a.Prerequisite);
            Assert.Null(Eval(run, new ObservedRoute { Scene = "moon2" }, disclosure: 1).Prerequisite);
            Assert.Null(Eval(run, new ObservedRoute { Scene = "lobby", FrogCost = "Costs 10 Lunar Coins" }).Prerequisite);
        }
    }
}
