/*
 * Unit checks of rule-level contracts that need no game program. They cover encounter member
 * requirements resolved through an injected type lookup, reflection matching of single
 * requirements, reward manifest validation and the boss hotlist text. The nested probe classes
 * give the reflection checks known members, including private and inherited ones. The resolver
 * lambdas decide, case by case, which game type names resolve to a type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BeyondMastery.Core;
using Xunit;
using static BeyondMastery.Tests.RuleData;

namespace BeyondMastery.Tests
{
    public class ContractTests
    {
#pragma warning disable CS0169 // found by reflection only
        /// <summary>
        /// These members are private and sit on the base type, so a match against Probe has to
        /// search non-public members up the inheritance chain.
        /// </summary>
        class ProbeBase { private bool hidden; private static int Counter => 0; }
#pragma warning restore CS0169
        class Probe : ProbeBase { public int WriteOnly { set { } } void SetState(Probe next) { } }
        class Encounter { public bool hasSpawnedServer => false; public void BeginEncounter() { } }

        [Fact]
        public void Require_NamesEveryMissingMemberInOneException()
        {
            // With a resolver that finds nothing, every member is missing, and the message lists
            // all four comma-separated instead of stopping at the first.
            var all = Assert.Throws<MissingMemberException>(() => EncounterContracts.Require("false_son", _ => null));
            Assert.Equal("RoR2.MeridianEventTriggerInteraction.instance, RoR2.MeridianEventTriggerInteraction.NetworkmeridianEventState, "
                + "RoR2.MeridianEventTriggerInteraction.HandleNodeGateActivation, RoR2.MeridianEventTriggerInteraction.HandleMeridianEventClearedState", all.Message);

            // State types and the encounter's members resolve; the one remaining miss still throws.
            var one = Assert.Throws<MissingMemberException>(() => EncounterContracts.Require("twisted_scavenger",
                n => n.StartsWith("EntityStates.") ? typeof(object) : n == "RoR2.ScriptedCombatEncounter" ? typeof(Encounter) : null));
            // EntityStates names resolve to object, and the encounter name resolves to the local
            // Encounter with hasSpawnedServer and BeginEncounter. The resolver returns null for
            // RoR2.EntityStateMachine, so SetState alone is reported.
            Assert.Equal("RoR2.EntityStateMachine.SetState", one.Message);
        }

        [Fact]
        public void Requirement_MatchesKindNameAndTypeNamesThroughBaseTypes()
        {
            Func<string, Type> resolve = n => n == "Probe" ? typeof(Probe) : null;
            // Builds one requirement. Value is the expected field, property or return type, and
            // args are the parameter type names; the requirement is then tested against the
            // resolver.
            bool Holds(string type, string kind, string name = "", string value = "", params string[] args) => new NativeRequirement(type, kind, name, value, args).Matches(resolve);

            Assert.True(Holds("Probe", "type"));
            Assert.False(Holds("Absent", "type"));
            Assert.True(Holds("Probe", "field", "hidden", "System.Boolean"));   // private, on the base type
            Assert.False(Holds("Probe", "field", "hidden", "System.Int32"));
            Assert.True(Holds("Probe", "property", "Counter", "System.Int32")); // private static getter, on the base type
            // A setter-only property does not match, so a readable getter is required.
            Assert.False(Holds("Probe", "property", "WriteOnly", "System.Int32"));
            Assert.True(Holds("Probe", "method", "SetState", "System.Void", typeof(Probe).FullName));
            // Method matching compares parameter types and the return type. Dropping the Probe
            // parameter, changing the return type, or asking for an event of that name each fails.
            Assert.False(Holds("Probe", "method", "SetState", "System.Void"));
            Assert.False(Holds("Probe", "method", "SetState", "System.Boolean", typeof(Probe).FullName));
            Assert.False(Holds("Probe", "event", "SetState", "System.Void", typeof(Probe).FullName));
        }

        static RewardManifest Manifest() => new RewardManifest
        {
            SchemaVersion = 1, ProviderId = "com.example.skins", SurvivorKey = "commando", ChallengeKey = "voidling",
            RewardFamily = "void_ascendant", EntitlementId = Catalogue.Entitlement("commando", "voidling"),
            SkinProviderId = "com.example.skins.void", SkinDefName = "CommandoVoidSkin", PresentationStatus = "ready"
        };

        [Fact]
        public void Manifest_RequiresAReadyNamedSkinTiedToTheDerivedEntitlement()
        {
            Manifest().Validate();
            // Each breaker spoils one rule of a valid manifest. The spaced survivor key also has
            // its entitlement re-derived, so only the key format is wrong.
            var broken = new Action<RewardManifest>[]
            {
                m => m.SchemaVersion = 2,
                m => { m.SurvivorKey = "command o"; m.EntitlementId = Catalogue.Entitlement("command o", "voidling"); },
                m => m.PresentationStatus = "placeholder",
                m => m.SkinDefName = "  ",
                m => m.RewardFamily = "lunar_sovereign",
                m => m.EntitlementId = Catalogue.Entitlement("commando", "all_major_bosses"),
            };
            foreach (var breakIt in broken)
            {
                // A fresh manifest per case, so each break is tested alone.
                var m = Manifest(); breakIt(m);
                Assert.Throws<ArgumentException>(m.Validate);
            }
        }

        [Fact]
        public void Hotlist_MarksEarnedUnearnedAndUnknownForOneSurvivor()
        {
            var grants = new[]
            {
                MakeGrant("p", "commando", "voidling"), MakeGrant("p", "commando", "voidling"),
                MakeGrant("p", "commando", "false_son"), MakeGrant("p", "huntress", "solus_wing"),
            };
            // The two voidling grants count once and the huntress grant belongs to another
            // survivor, giving 2 / 10. With the fourth argument false, unearned rows show only
            // their number.
            var lines = BossHotlist.Render("commando", grants, true, false, new HashSet<string> { "voidling", "solus_wing" }).Split('\n');
            Assert.Equal("2 / 10 earned for this survivor", lines[0]);
            Assert.Equal("[ ] Encounter 1", lines[1]);
            Assert.Equal("[X] Voidling", lines[2]);
            Assert.Equal("[X] False Son", lines[3]);
            Assert.Equal("[ ] Encounter 5 · tracking unavailable", lines[5]);
            Assert.Equal("<size=85%>Monsoon or official Eclipse</size>", lines[^1]);
            // Twelve lines: the count header, ten challenge rows and the ruleset footer.
            Assert.Equal(12, lines.Length);

            // Without the fourth argument, unearned rows are named together with their condition.
            var revealed = BossHotlist.Render("commando", grants, true).Split('\n');
            Assert.Equal("[ ] Mithrix · Karma 8+", revealed[1]);
            Assert.Equal("[ ] All eight bosses + victory", revealed[10]);

            // Null grants means progress is unknown, so every row is [?] rather than unearned.
            var unknown = BossHotlist.Render("commando", null, false).Split('\n');
            Assert.Equal("Profile progress unavailable", unknown[0]);
            Assert.All(unknown.Skip(1).Take(10), l => Assert.StartsWith("[?] ", l));
        }
    }
}
