// A skin pack as another mod would write it: one modded survivor of its own, and one reward skin for
// Commando that Beyond Mastery unlocks when Commando completes Mithrix on Karma 8.
using System.Collections;
using System.Linq;
using BepInEx;
using BeyondMastery.API;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;

namespace SkinPack;

[BepInPlugin("com.example.skinpack", "SkinPack", "1.0.0")]
[BepInDependency("com.valnetix.beyondmastery")]
public sealed class SkinPackPlugin : BaseUnityPlugin, IContentPackProvider
{
    const string Manifest = """
        {"schemaVersion":1,"providerId":"com.example.skinpack","survivorKey":"ror2.commando","challengeKey":"mithrix_karma8",
         "rewardFamily":"lunar_sovereign","entitlementId":"BeyondMastery.reward.ror2.commando.lunar_sovereign.v1",
         "skinProviderId":"com.example.skinpack.commando_lunar","skinDefName":"skinCommandoLunar","presentationStatus":"ready"}
        """;
    readonly ContentPack pack = new ContentPack();
    public string identifier => "com.example.skinpack";

    void Awake()
    {
        // The modded survivor: a body and its SurvivorDef, given to the game through this plug-in's content pack.
        var body = new GameObject("WardenBody", typeof(CharacterBody), typeof(ModelSkinController));
        DontDestroyOnLoad(body); body.SetActive(false);
        var warden = ScriptableObject.CreateInstance<SurvivorDef>();
        warden.name = warden.cachedName = "Warden"; warden.bodyPrefab = body; warden.displayNameToken = "SKINPACK_WARDEN_NAME";
        LanguageAPI.Add(warden.displayNameToken, "Warden");
        pack.survivorDefs.Add(new[] { warden }); pack.bodyPrefabs.Add(new[] { body });
        ContentManager.collectContentPackProviders += add => add(this);
        BeyondMasteryAPI.RegisterSurvivor("skinpack.warden", "com.example.skinpack", new[] { body.name }, warden);

        // The reward skin: Beyond Mastery gives it its unlockable; it joins Commando's skins once the bodies are loaded.
        var skin = ScriptableObject.CreateInstance<SkinDef>();
        skin.name = "skinCommandoLunar"; skin.nameToken = "SKINPACK_COMMANDO_LUNAR";
        LanguageAPI.Add(skin.nameToken, "Lunar Sovereign");
        BeyondMasteryAPI.RegisterRewardManifest(Manifest, skin);
        BodyCatalog.availability.CallWhenAvailable(() =>
        {
            var skins = BodyCatalog.FindBodyPrefab("CommandoBody").GetComponent<ModelSkinController>();
            skins.skins = skins.skins.Append(skin).ToArray();
        });

        BeyondMasteryAPI.EntitlementEarned += (profile, entitlement) =>
        {
            var user = LocalUserManager.GetFirstLocalUser();
            Logger.LogInfo($"Earned {entitlement}: IsEarned={BeyondMasteryAPI.IsEarned(user, entitlement)}, completions={BeyondMasteryAPI.CompletionSnapshot(user).Length}");
        };
    }

    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { args.ReportProgress(1); yield break; }
    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1); yield break; }
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1); yield break; }
}
