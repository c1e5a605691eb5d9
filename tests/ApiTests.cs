/*
 * Checks the public registration API two ways. One test runs the example skin pack through the
 * scripted game program and follows a Commando reward from unlock, through the matrix UI, to the
 * loadout on a fresh sign-in. The other tests call the static registration methods directly and
 * expect exceptions. Those direct tests share static API state, so each one builds its own
 * survivor and keys through the helpers below. The manifest helper changes one field at a time, so
 * each refusal isolates a single rule.
 */
using System;
using System.IO;
using System.Linq;
using BeyondMastery.API;
using BeyondMastery.Core;
using RoR2;
using UnityEngine;
using Xunit;

namespace BeyondMastery.Tests;

/// <summary>Job 15: the example skin pack through the program, and the public API's refusals called directly.</summary>
public class ApiTests
{
    [Fact]
    public void ExampleSkinIsUnlockedListedEarnedChosenAndRestored()
    {
        // The two plugin folders are joined with the platform path separator, so the run loads the
        // usual plugins and the example pack together.
        var plugins = Play.PluginFolder + Path.PathSeparator + Play.ExampleFolder;
        var play = new Play();
        // The script inspects content and the matrix UI before anything is earned. It then beats
        // Mithrix on Monsoon, shows the matrix again and selects Commando skin 1, so the
        // transcript holds both the before and the after states.
        var output = play.Run("content\nbm_matrix\nclick 54\nui\n" + "survivor Commando\nrun Monsoon\n" + Play.Mithrix + "bm_matrix\nui\nskin Commando 1\n", plugins: plugins);
        // The lunar skin's unlock is tied to the entitlement derived from the survivor key and the
        // challenge key.
        Assert.Contains("skin CommandoBody skinCommandoLunar unlocked by " + Catalogue.Entitlement("ror2.commando", "mithrix_karma8"), output);
        Assert.Contains("Warden 0/10 |", output);
        Assert.Contains("IsEarned=True, completions=1", output);
        Assert.Contains("Commando 1/10 | [11] [X] | [12]", output);
        // A new sign-in on another game folder: the chosen skin comes back from the ledger into the loadout.
        Assert.Contains("skin CommandoBody 1 (skinCommandoLunar)", new Play(play.Storage).Run("profile\n", plugins: plugins));
    }

    // The API's state is static: every test registers survivors and skins of its own under fresh keys.
    static string Key() => "test.s" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Registers a fresh key with exactly one body name, key + "Body", so later tests can collide
    /// with either the key or that body name.
    /// </summary>
    static string NewSurvivor() { var key = Key(); BeyondMasteryAPI.RegisterSurvivor(key, "test", new[] { key + "Body" }); return key; }
    static SkinDef Skin(string name) { var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = name; return skin; }
    static string Manifest(string survivor, string status = "ready", string family = "void_ascendant", string required = "", string provider = null) =>
        $$"""{"schemaVersion":1,"providerId":"test","survivorKey":"{{survivor}}","challengeKey":"voidling","rewardFamily":"{{family}}","entitlementId":"{{Catalogue.Entitlement(survivor, "voidling")}}","skinProviderId":"{{provider ?? survivor + ".skin"}}","skinDefName":"skinTest","presentationStatus":"{{status}}","requiredPlugins":[{{required}}]}""";
    /// <summary>
    /// Assert.Throws demands the exact exception type and fails on a derived one, which is why each
    /// case names ArgumentException or InvalidOperationException.
    /// </summary>
    static void Refused<T>(string manifest, SkinDef skin) where T : Exception => Assert.Throws<T>(() => BeyondMasteryAPI.RegisterRewardManifest(manifest, skin));

    [Fact]
    public void RegistrationIsRefusedOnceContentHasLoaded()
    {
        var survivor = NewSurvivor();
        // Frozen is static, so the finally block must clear it; otherwise every later test in the
        // process would find registration refused.
        BeyondMasteryAPI.Frozen = true;
        try
        {
            Assert.Throws<InvalidOperationException>(() => BeyondMasteryAPI.RegisterSurvivor(Key(), "test", new[] { Key() }));
            Refused<InvalidOperationException>(Manifest(survivor), Skin("skinTest"));
        }
        finally { BeyondMasteryAPI.Frozen = false; }
        // The refused manifest left no provider behind for this survivor.
        Assert.DoesNotContain(BeyondMasteryAPI.Providers, p => p.SurvivorKey == survivor);
    }

    [Fact]
    public void SurvivorWithAnInvalidOrConflictingIdentityIsRefused()
    {
        var survivor = NewSurvivor();
        // A key with a space is malformed and gives ArgumentException. A reused survivor key, or a
        // body name already claimed by another survivor, is a conflict and gives
        // InvalidOperationException.
        Assert.Throws<ArgumentException>(() => BeyondMasteryAPI.RegisterSurvivor("test s", "test", new[] { Key() }));
        Assert.Throws<InvalidOperationException>(() => BeyondMasteryAPI.RegisterSurvivor(survivor, "test", new[] { Key() }));
        Assert.Throws<InvalidOperationException>(() => BeyondMasteryAPI.RegisterSurvivor(Key(), "test", new[] { survivor + "Body" }));
    }

    [Fact]
    public void RewardThatDoesNotTieAReadySkinToItsEntitlementIsRefused()
    {
        var survivor = NewSurvivor();
        // Each case breaks one shape rule: an unregistered survivor key, a non-ready status, a
        // different reward family, or a skin whose name differs from skinDefName.
        Refused<ArgumentException>(Manifest(Key()), Skin("skinTest"));
        Refused<ArgumentException>(Manifest(survivor, status: "placeholder"), Skin("skinTest"));
        Refused<ArgumentException>(Manifest(survivor, family: "lunar_sovereign"), Skin("skinTest"));
        Refused<ArgumentException>(Manifest(survivor), Skin("skinOther"));
        // A skin already gated by another unlockable, or a required plugin that is not loaded,
        // clashes with the environment rather than being malformed, so it gives
        // InvalidOperationException.
        var locked = Skin("skinTest"); locked.unlockableDef = ScriptableObject.CreateInstance<UnlockableDef>(); locked.unlockableDef.cachedName = "other.unlockable";
        Refused<InvalidOperationException>(Manifest(survivor), locked);
        Refused<InvalidOperationException>(Manifest(survivor, required: "\"com.example.missing\""), Skin("skinTest"));
        // The same manifest with a fitting skin is accepted; then neither its provider id nor its skin can be bound again.
        var skin = Skin("skinTest");
        BeyondMasteryAPI.RegisterRewardManifest(Manifest(survivor), skin);
        // Once the manifest is bound, a second skin under the same provider id is refused, and so
        // is the bound skin under a new provider id.
        Refused<InvalidOperationException>(Manifest(survivor), Skin("skinTest"));
        Refused<InvalidOperationException>(Manifest(survivor, provider: Key()), skin);
        Assert.Single(BeyondMasteryAPI.Providers, p => p.SurvivorKey == survivor);
    }
}
