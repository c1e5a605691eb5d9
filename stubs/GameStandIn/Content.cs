// Stand-in for the game's content loading (RoR2.ContentManagement), its own content (survivors, bodies,
// skins, artifacts, expansions, the cursed book item and the frog) and RoR2BepInExPack's achievement
// collection. Content loading runs the providers' three steps and fills the catalogs from the packs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using UnityEngine;

namespace RoR2
{
    public static class RoR2Content { public static class Survivors { public static SurvivorDef Commando, Huntress, Mage, Engi; } }
    public static class DLC1Content { public static class Survivors { public static SurvivorDef VoidSurvivor, Railgunner; } }
    public static class DLC4Content { public static class CursedBookSpells { public static CursedBookSpellDef Die; } }
    public class CursedBookSpellDef : ScriptableObject { public ItemDef itemDef; }

    /// <summary>The skins a body can wear, in loadout order.</summary>
    public sealed class ModelSkinController : MonoBehaviour { public SkinDef[] skins = Array.Empty<SkinDef>(); }

    public sealed class PurchaseInteraction : MonoBehaviour { public int cost; public CostTypeIndex costType; }

    public sealed class FrogController : MonoBehaviour
    {
        public PurchaseInteraction purchaseInteraction;
        public int maxPets = 10;
        private int petCount;
        internal void Pet() => petCount++;
    }

    /// <summary>The game's own content, made once when content loads, as its asset bundles would give it.</summary>
    internal static class GameContent
    {
        internal static ContentPack Build()
        {
            var pack = new ContentPack { identifier = "RoR2" };
            RoR2Content.Survivors.Commando = Survivor(pack, "Commando", "COMMANDO", "Commando");
            RoR2Content.Survivors.Huntress = Survivor(pack, "Huntress", "HUNTRESS", "Huntress");
            RoR2Content.Survivors.Mage = Survivor(pack, "Mage", "MAGE", "Artificer");
            RoR2Content.Survivors.Engi = Survivor(pack, "Engi", "ENGI", "Engineer");
            DLC1Content.Survivors.VoidSurvivor = Survivor(pack, "VoidSurvivor", "VOIDSURVIVOR", "Void Fiend");
            DLC1Content.Survivors.Railgunner = Survivor(pack, "Railgunner", "RAILGUNNER", "Railgunner");
            foreach (var n in new[] { "ScavLunar1Body", "ScavLunar2Body", "ScavLunar3Body", "ScavLunar4Body", "VoidRaidCrabBody", "HarvesterBody", "SolusHeartBody" })
                pack.bodyPrefabs.Add(new[] { Body(n) });
            foreach (var n in new[] { "Command", "Sacrifice" }) ArtifactCatalog.defs.Add(new ArtifactDef { cachedName = n, name = n });
            foreach (var n in new[] { "DLC1", "DLC2" }) ExpansionManagement.ExpansionCatalog.defs.Add(new ExpansionManagement.ExpansionDef { name = n });
            DLC4Content.CursedBookSpells.Die = new CursedBookSpellDef { name = "Die", itemDef = new ItemDef { name = "CursedBookDie", itemIndex = (ItemIndex)0 } };
            return pack;
        }
        static GameObject Body(string name)
        {
            var body = new GameObject(name, typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(ModelSkinController));
            UnityEngine.Object.DontDestroyOnLoad(body); body.SetActive(false);
            return body;
        }
        static SurvivorDef Survivor(ContentPack pack, string field, string token, string display)
        {
            var body = Body(field + "Body");
            body.GetComponent<CharacterBody>().portraitIcon = new Texture2D(128, 128) { name = "tex" + field + "Icon" };
            body.GetComponent<ModelSkinController>().skins = new[] { new SkinDef { name = "skin" + field + "Default", nameToken = token + "_SKIN_DEFAULT_NAME" } };
            Language.SetString(token + "_BODY_NAME", display);
            Language.SetString(token + "_SKIN_DEFAULT_NAME", "Default");
            var def = ScriptableObject.CreateInstance<SurvivorDef>();
            def.name = def.cachedName = field; def.bodyPrefab = body; def.displayNameToken = token + "_BODY_NAME";
            pack.survivorDefs.Add(new[] { def }); pack.bodyPrefabs.Add(new[] { body });
            return def;
        }
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    public class ContentLoadArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }
    public sealed class LoadStaticContentAsyncArgs : ContentLoadArgs { }
    public sealed class GetContentPackAsyncArgs : ContentLoadArgs { public ContentPack output = new ContentPack(); }
    public sealed class FinalizeAsyncArgs : ContentLoadArgs { }

    public sealed class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new List<T>();
        public void Add(T[] assets) => items.AddRange(assets);
        public int Length => items.Count;
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();
    }

    public sealed class ContentPack
    {
        public string identifier { get; internal set; }
        public readonly NamedAssetCollection<UnlockableDef> unlockableDefs = new NamedAssetCollection<UnlockableDef>();
        public readonly NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.unlockableDefs.Add(src.unlockableDefs.ToArray()); dest.survivorDefs.Add(src.survivorDefs.ToArray()); dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
        }
    }

    public static class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        static bool loaded;

        /// <summary>What the game does at start: collect providers, run their three steps, fill the catalogs from every pack.</summary>
        public static void LoadContent()
        {
            if (loaded) return; loaded = true;
            var packs = new List<ContentPack> { GameContent.Build() };
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            foreach (var p in providers) Drain(p.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (var p in providers) { var args = new GetContentPackAsyncArgs(); Drain(p.GenerateContentPackAsync(args)); packs.Add(args.output); }
            foreach (var p in providers) Drain(p.FinalizeAsync(new FinalizeAsyncArgs()));
            foreach (var pack in packs)
            {
                SurvivorCatalog.defs.AddRange(pack.survivorDefs);
                foreach (var body in pack.bodyPrefabs) if (!BodyCatalog.bodies.Contains(body)) BodyCatalog.bodies.Add(body);
                foreach (var u in pack.unlockableDefs) UnlockableCatalog.defs[u.cachedName] = u;
            }
            foreach (var body in BodyCatalog.bodies) body.GetComponent<CharacterBody>().bodyIndex = BodyCatalog.FindBodyIndex(body);
            BodyCatalog.availability.MakeAvailable();
            RoR2BepInExPack.VanillaFixes.SaferAchievementManager.Collect();
        }
        /// <summary>
        /// Each step's enumerator, and any enumerator it yields, runs to its end within this call;
        /// the game runs providers' steps over several frames while it reports loading progress.
        /// </summary>
        static void Drain(IEnumerator step) { while (step != null && step.MoveNext()) if (step.Current is IEnumerator inner) Drain(inner); }
    }
}

namespace RoR2BepInExPack.VanillaFixes
{
    public static class SaferAchievementManager
    {
        public delegate void CollectAchievementDefs(List<string> identifiers, Dictionary<string, RoR2.AchievementDef> map, List<RoR2.AchievementDef> defs);
        public static event CollectAchievementDefs OnCollectAchievementDefs;
        /// <summary>Gathers every mod's achievement definitions into the game's achievement manager.</summary>
        internal static void Collect()
        {
            var ids = new List<string>(); var map = new Dictionary<string, RoR2.AchievementDef>(); var defs = new List<RoR2.AchievementDef>();
            OnCollectAchievementDefs?.Invoke(ids, map, defs);
            foreach (var d in defs) RoR2.AchievementManager.defs[d.identifier] = d;
        }
    }
}

namespace RoR2.Items
{
    public sealed class CursedBookBodyBehavior : UnityEngine.MonoBehaviour
    {
        public sealed class SpellSlot { public ItemIndex itemIndex; public int uses; public bool isConsumed; }
        internal readonly List<SpellSlot> slots = new List<SpellSlot>();
        public SpellSlot GetSpellSlotFromItemIndex(ItemIndex index) => slots.FirstOrDefault(s => s.itemIndex == index);
    }
}
