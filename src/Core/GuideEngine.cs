/*
 * Turns the tracked run, the observed route and a serialisable route guide into advice for one
 * player. Evaluate walks a fixed ladder of early returns, then picks a guide edge toward an
 * encounter the player still lacks and adds scene-specific prerequisites. The disclosure level
 * sets how specific the text is. MeridianProgress follows one event's phases and yields one
 * completion record when the phases arrive strictly in order.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace BeyondMastery.Core
{
    public enum RouteAvailability { Ready, Recoverable, MissingPrerequisite, TemporarilyUnavailable, Impossible }

    [DataContract] public sealed class GuideDefinition {
        [DataMember] public int Revision=1;
        [DataMember] public GuideEdge[] Edges;
    }

    [DataContract] public sealed class GuideEdge {
        [DataMember] public string Id, Challenge, Source, Destination, Interaction, Hint, Details, Action;
        [DataMember] public string[] Prerequisites, Recovery;
        [DataMember] public string CostSource;
        [DataMember] public bool OneWay=true;
    }

    public sealed class ObservedRoute {
        public string Scene = "";
        public bool ReincarnationReady, ReincarnationConsumed, AtLunarExit, AtHarvesterExit;
        public int Karma;
        public string FrogCost;
        public bool CanRecover = true;
        public string ActiveChallenge;
        public bool HarvesterSecondPhase;
    }

    public sealed class GuideAdvice {
        public RouteAvailability Status;
        public string Next, Prerequisite;
        public int Count;
    }

    public static class GuideEngine {
        public static GuideAdvice Evaluate(RunState run,string player,ObservedRoute state,GuideDefinition guide,int disclosure) {
            var a=new GuideAdvice{Count=run?.Count(player)??0,Status=RouteAvailability.Ready};
            if(run==null){a.Status=RouteAvailability.TemporarilyUnavailable;a.Next="Start an authoritative Monsoon run to track this attempt.";return a;}
            if(run.Ended||run.Branch=="collective_accept"){a.Status=RouteAvailability.Impossible;a.Next=run.Victory&&a.Count==8?"Attempt complete.":"This attempt ended. Permanent achievements remain earned.";return a;}
            if(!Catalogue.StandardDifficulty(run.Difficulty)||run.Rules!=Catalogue.Rules){a.Status=RouteAvailability.Impossible;a.Next="This ruleset does not qualify for the standard challenge.";return a;}
            // Disclosure 0 returns only the generic goal, so state and guide are read only when
            // disclosure is non-zero and fewer than eight encounters are done.
            if(disclosure==0){a.Next="Complete all eight major encounters, then win.";return a;}
            if(a.Count==8){a.Next="Eight complete. Reach a victorious ending.";return a;}
            // At a one-way exit without a ready page, the status is Recoverable only when the page
            // was consumed and recovery is still possible; otherwise it is MissingPrerequisite.
            if((state.AtLunarExit||state.AtHarvesterExit)&&!state.ReincarnationReady){a.Status=state.ReincarnationConsumed&&state.CanRecover?RouteAvailability.Recoverable:RouteAvailability.MissingPrerequisite;a.Next=disclosure<2?"Restore the continuation prerequisite before leaving.":"Obtain a usable Reincarnation page before this one-way exit.";a.Prerequisite=state.ReincarnationConsumed?"The page is consumed; check recovery before committing.":"The required page is not ready.";return a;}
            // An encounter counts as done only if some evidence names it, lists this player as a
            // participant and passes run.Qualifies.
            var missing=Catalogue.Required.Where(k=>!run.Evidence.Any(e=>e.Challenge==k&&e.Participants.Contains(player)&&run.Qualifies(e))).ToArray();
            var active=guide.Edges.FirstOrDefault(e=>e.Challenge==state.ActiveChallenge&&missing.Contains(e.Challenge));
            // Falls back in three steps: the active challenge's edge, then an edge leaving the
            // current scene, then any edge for a missing encounter.
            var edge=active??guide.Edges.FirstOrDefault(x=>x.Source==state.Scene&&missing.Contains(x.Challenge))??guide.Edges.FirstOrDefault(x=>missing.Contains(x.Challenge));
            // Disclosure 1 shows the Hint; 2 or higher shows Action, or Details when Action is
            // null.
            a.Next=edge!=null?(disclosure==1?edge.Hint:edge.Action??edge.Details):"Follow an available route to a remaining encounter.";
            if(state.HarvesterSecondPhase)a.Next=disclosure<2?"Finish the encounter's remaining phase.":"Defeat the second Harvester phase.";
            // Status changes here but Next keeps the route text. This check and the next one never
            // both apply, since one needs mithrix_karma8 missing and the other needs it done.
            if(missing.Contains("mithrix_karma8")&&state.Scene=="moon2"&&state.Karma<8){a.Status=RouteAvailability.MissingPrerequisite;a.Prerequisite=disclosure<2?"The special encounter qualifier is not ready.":"Karma must be enabled and at least 8 before Mithrix begins.";}
            if(state.FrogCost!=null&&state.Scene=="moon2"&&!missing.Contains("mithrix_karma8"))a.Prerequisite=disclosure<2?"Use the onward route; avoid ending this attempt.":state.FrogCost;
            return a;
        }
    }

    internal sealed class MeridianProgress {
        public readonly System.Collections.Generic.HashSet<string> Players=new System.Collections.Generic.HashSet<string>();
        public int Phase {get;private set;}
        /// <summary>
        /// Phase starts at 0, and only an exact +1 step up to 4 advances it. Any other new value
        /// latches -1, after which every call returns false. Repeats are ignored: 1,1,2,3,4 returns
        /// true on 4, while 1,3 fails for good.
        /// </summary>
        public bool Observe(int phase){if(Phase<0||phase==Phase)return false;Phase=phase==Phase+1&&phase<=4?phase:-1;return Phase==4;}
        public Evidence Complete(RunState run,string adapter){
            // run.Ended is checked before Observe, so an ended run never moves the phase.
            // Observe(4) succeeds only from phase 3, and a second call sees 4 as a repeat, so
            // evidence is produced at most once.
            if(run.Ended||!Observe(4))return null;
            return new Evidence{Challenge="false_son",Encounter=Guid.NewGuid().ToString("N"),Run=run.Id,Timeline=run.Timeline,Scene="meridian",Adapter=adapter,Resolution="MeridianEventTriggerInteraction.HandleMeridianEventClearedState",Complete=true,Phases=new[]{"Phase1","Phase2","Phase3","Cleared"},Participants=Players.ToArray(),Utc=DateTime.UtcNow.ToString("o")};
        }
    }
}
