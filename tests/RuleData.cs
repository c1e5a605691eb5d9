using System;
using System.IO;
using BeyondMastery.Core;

namespace BeyondMastery.Tests
{
    /// <summary>Builders shared by the rule tests: runs, evidence and grants shaped as the plug-in makes them.</summary>
    internal static class RuleData
    {
        /// <summary>A Monsoon run with p1 on commando and p2 on huntress.</summary>
        internal static RunState NewRun(string difficulty = "Monsoon")
        {
            var run = new RunState { Difficulty = difficulty };
            run.Bind("p1", "commando");
            run.Bind("p2", "huntress");
            return run;
        }

        internal static Evidence Ev(RunState run, string challenge, params string[] players) => new Evidence
        {
            Encounter = Guid.NewGuid().ToString("N"), Challenge = challenge, Scene = "scene", Adapter = "test",
            Resolution = "resolved", Karma = 8, Complete = true, Phases = new[] { "Phase1", "Done" },
            Participants = players, Run = run.Id, Timeline = run.Timeline, Utc = DateTime.UtcNow.ToString("o")
        };

        /// <summary>Resolves qualifying evidence for all eight required encounters for the given players.</summary>
        internal static void ResolveAllEight(RunState run, params string[] players)
        {
            foreach (var key in Catalogue.Required) run.Resolve(Ev(run, key, players));
        }

        internal static Grant MakeGrant(string player, string survivor, string challenge, string run = "run-1", string provenance = "encounter") => new Grant
        {
            Player = player, Survivor = survivor, Challenge = challenge, Id = Catalogue.Achievement(survivor, challenge),
            Entitlement = Catalogue.Entitlement(survivor, challenge), Rules = Catalogue.Rules, Difficulty = "Monsoon",
            Run = run, Timeline = "timeline-1", Utc = DateTime.UtcNow.ToString("o"), Provenance = provenance,
            Proof = Array.Empty<Evidence>(), Context = Array.Empty<string>()
        };
    }

    /// <summary>A fresh directory under the system temp folder, deleted on dispose.</summary>
    internal sealed class TempRoot : IDisposable
    {
        internal readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bm-tests-" + Guid.NewGuid().ToString("N"));
        internal TempRoot() => Directory.CreateDirectory(Path);
        public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
    }
}
