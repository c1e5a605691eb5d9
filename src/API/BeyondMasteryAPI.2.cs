using System.Text;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using RoR2;
using UnityEngine;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using BeyondMastery.Game;

namespace BeyondMastery.API
{
    /// <summary>
    /// Static registry other mods use to declare survivors and bind skins to challenges;
    /// registration closes once Frozen is set.
    /// </summary>
    public static class BeyondMasteryAPI
    {
        static readonly Dictionary<string, SurvivorIdentity> survivors = new Dictionary<string, SurvivorIdentity>();
        static readonly Dictionary<string, SkinProviderBinding> bindings = new Dictionary<string, SkinProviderBinding>();
        internal static bool Frozen;
        public static event System.Action<string, string> EntitlementEarned;
        public static event System.Action ProviderAvailabilityChanged;
        public static event System.Action<RectTransform> NativeObjectiveBoundsChanged;
        internal static void ReportNativeObjectiveBounds(RectTransform bounds) => NativeObjectiveBoundsChanged?.Invoke(bounds);
        /// <summary>
        /// Returns a copy, so callers can enumerate while later registrations change the
        /// dictionary.
        /// </summary>
        public static IEnumerable<SurvivorIdentity> Survivors => survivors.Values.ToArray();
        public static IEnumerable<SkinProviderBinding> Providers => bindings.Values.ToArray();
        /// <summary>
        /// Throws once Frozen is set; key, provider and at least one non-blank body alias are
        /// required.
        /// </summary>
        public static void RegisterSurvivor(string key, string provider, string[] bodyAliases, SurvivorDef definition = null)
        {
            if (Frozen) throw new System.InvalidOperationException("Register in plugin Awake, before content collection. Restart after adding packs.");
            Catalogue.ValidateKey(key);
            Catalogue.ValidateKey(provider);
            if (bodyAliases == null || bodyAliases.Length == 0 || bodyAliases.Any(string.IsNullOrWhiteSpace)) throw new System.ArgumentException("Body aliases required");
            // A survivor key must be new and no body alias may be shared with another survivor, so
            // Resolve finds at most one identity per prefab name.
            if (survivors.ContainsKey(key) || survivors.Values.Any(s => s.BodyAliases.Intersect(bodyAliases).Any())) throw new System.InvalidOperationException("Conflicting survivor identity or body alias");
            survivors.Add(key, new SurvivorIdentity(key, provider, null, bodyAliases.ToArray()) { Definition = definition });
        }
        /// <summary>
        /// Built-in survivors get the "ror2" provider and no body aliases, and a repeated key is
        /// silently ignored rather than rejected.
        /// </summary>
        internal static void RegisterOfficial(string key, string field)
        {
            if (!survivors.ContainsKey(key)) survivors.Add(key, new SurvivorIdentity(key, "ror2", field, System.Array.Empty<string>()));
        }
        public static string GetEntitlementId(string survivor, string challenge)
        {
            if (!survivors.ContainsKey(survivor)) throw new System.ArgumentException("Unknown survivor");
            return Catalogue.Entitlement(survivor, challenge);
        }
        public static Challenge GetChallenge(string key) => Catalogue.Find(key);
        /// <summary>
        /// The JSON is decoded as UTF-8 and validated before any binding is built; a null plugin
        /// list becomes empty.
        /// </summary>
        public static void RegisterRewardManifest(string json, SkinDef skin)
        {
            var m = Codec.Decode<RewardManifest>(Encoding.UTF8.GetBytes(json)); m.Validate();
            RegisterReward(new SkinProviderBinding {
                SchemaVersion=m.SchemaVersion,ProviderId=m.ProviderId,SurvivorKey=m.SurvivorKey,ChallengeKey=m.ChallengeKey,
                RewardFamily=m.RewardFamily,EntitlementId=m.EntitlementId,SkinProviderId=m.SkinProviderId,SkinDefName=m.SkinDefName,
                Skin=skin,RequiredPlugins=m.RequiredPlugins ?? System.Array.Empty<string>() });
        }
        public static void RegisterReward(SkinProviderBinding b)
        {
            if (Frozen) throw new System.InvalidOperationException("Reward registration is closed; restart required");
            // The skin must be a live object whose name equals SkinDefName, and only schema 1 is
            // accepted.
            if (b == null || b.SchemaVersion != 1 || !b.Skin || string.IsNullOrEmpty(b.SkinDefName) || b.Skin.name != b.SkinDefName) throw new System.ArgumentException("Valid real SkinDef and schema 1 required");
            Catalogue.ValidateKey(b.ProviderId); Catalogue.ValidateKey(b.SkinProviderId);
            // The entitlement and reward family must match what the catalogue derives for the
            // survivor and challenge.
            if (b.EntitlementId != GetEntitlementId(b.SurvivorKey, b.ChallengeKey) || b.RewardFamily != Catalogue.Find(b.ChallengeKey).Family) throw new System.ArgumentException("Manifest entitlement does not match challenge");
            // A skin already locked behind another unlockable is rejected instead of having its
            // requirement replaced.
            if (b.Skin.unlockableDef && b.Skin.unlockableDef.cachedName != b.EntitlementId) throw new System.InvalidOperationException("Existing skin requirements must not be replaced");
            if (bindings.ContainsKey(b.SkinProviderId) || bindings.Values.Any(x => x.Skin == b.Skin)) throw new System.InvalidOperationException("Duplicate skin binding");
            // Every required plugin must already be loaded by the chainloader, otherwise
            // registration fails.
            if (b.RequiredPlugins.Any(p => !Chainloader.PluginInfos.ContainsKey(p))) throw new System.InvalidOperationException("Missing skin provider dependency");
            bindings.Add(b.SkinProviderId,b);ProviderAvailabilityChanged?.Invoke();
        }
        /// <summary>
        /// False when there is no plugin instance or ledger for the user.
        /// </summary>
        public static bool IsEarned(LocalUser user,string entitlement)=>Plugin.Instance?.GetLedger(user)?.State.Grants.Values.Any(g=>g.Entitlement==entitlement)==true;
        public static Grant[] CompletionSnapshot(LocalUser user)
        {
            var l=Plugin.Instance?.GetLedger(user);
            // Grants are copied so callers cannot change ledger state.
            return l==null?System.Array.Empty<Grant>():l.State.Grants.Values.Select(Codec.Copy).ToArray();
        }
        internal static void Earned(string profile,string id)=>EntitlementEarned?.Invoke(profile,id);
        /// <summary>
        /// Matches by exact definition first, or by the body prefab name among aliases; returns
        /// null when nothing matches.
        /// </summary>
        internal static SurvivorIdentity Resolve(SurvivorDef def)
        { return survivors.Values.FirstOrDefault(s=>s.Definition==def || (def && def.bodyPrefab && s.BodyAliases.Contains(def.bodyPrefab.name))); }
    }
}
