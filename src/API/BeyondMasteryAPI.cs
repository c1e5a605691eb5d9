/*
 * Public registration surface through which other mods add survivors and reward skins and read
 * earned entitlements. Registrations go into two static dictionaries: survivors by key, and skin
 * bindings by skin provider id. Both are refused once Frozen is set. The manifest path decodes and
 * validates JSON, then passes the result through the same RegisterReward checks used for direct
 * bindings. Read calls return array snapshots or query the plugin's per-user ledger, and Resolve
 * maps a SurvivorDef back to a registered identity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using BeyondMastery.Core;
using BeyondMastery.Game;
using BeyondMastery.Persistence;
using RoR2;
using UnityEngine;

namespace BeyondMastery.API
{
    public sealed class SurvivorIdentity
    {
        public readonly string Key, Provider, NativeField; public readonly string[] BodyAliases;
        public SurvivorDef Definition {get;internal set;}
        public bool Official=>Provider=="ror2";
        internal SurvivorIdentity(string key,string provider,string field,string[] aliases){Key=key;Provider=provider;NativeField=field;BodyAliases=aliases;}
    }
    public sealed class SkinProviderBinding
    {
        public int SchemaVersion=1;
        public string ProviderId,SurvivorKey,ChallengeKey,RewardFamily,EntitlementId,SkinProviderId,SkinDefName;
        public SkinDef Skin; public string[] RequiredPlugins=Array.Empty<string>();
    }
    public static class BeyondMasteryAPI
    {
        /// <summary>
        /// Once this is set, both public registration paths throw; RegisterOfficial does not check
        /// it.
        /// </summary>
        internal static bool Frozen;
        static readonly Dictionary<string,SurvivorIdentity> survivors=new Dictionary<string,SurvivorIdentity>();
        static readonly Dictionary<string,SkinProviderBinding> bindings=new Dictionary<string,SkinProviderBinding>();
        public static event Action<string,string> EntitlementEarned;
        public static event Action ProviderAvailabilityChanged;
        public static event Action<RectTransform> NativeObjectiveBoundsChanged;
        internal static void ReportNativeObjectiveBounds(RectTransform bounds)=>NativeObjectiveBoundsChanged?.Invoke(bounds);
        /// <summary>
        /// ToArray snapshots let callers keep enumerating while later registrations change the
        /// dictionary.
        /// </summary>
        public static IEnumerable<SurvivorIdentity> Survivors=>survivors.Values.ToArray();
        public static IEnumerable<SkinProviderBinding> Providers=>bindings.Values.ToArray();
        public static void RegisterSurvivor(string key,string provider,string[] bodyAliases,SurvivorDef definition=null)
        {
            if(Frozen)throw new InvalidOperationException("Register in plugin Awake, before content collection. Restart after adding packs.");
            Catalogue.ValidateKey(key);Catalogue.ValidateKey(provider);
            if(bodyAliases==null||bodyAliases.Length==0||bodyAliases.Any(string.IsNullOrWhiteSpace))throw new ArgumentException("Body aliases required");
            // A duplicate key, or any alias shared with an existing survivor, is refused. The
            // aliases are stored as a new array, so later edits to the caller's array do not reach
            // the identity.
            if(survivors.ContainsKey(key)||survivors.Values.Any(s=>s.BodyAliases.Intersect(bodyAliases).Any()))throw new InvalidOperationException("Conflicting survivor identity or body alias");
            survivors.Add(key,new SurvivorIdentity(key,provider,null,bodyAliases.ToArray()){Definition=definition});
        }
        /// <summary>
        /// Official entries carry no aliases, so they never collide by alias, and a key that is
        /// already present is left as it is without error.
        /// </summary>
        internal static void RegisterOfficial(string key,string field){if(!survivors.ContainsKey(key))survivors.Add(key,new SurvivorIdentity(key,"ror2",field,Array.Empty<string>()));}
        public static string GetEntitlementId(string survivor,string challenge){if(!survivors.ContainsKey(survivor))throw new ArgumentException("Unknown survivor");return Catalogue.Entitlement(survivor,challenge);}
        public static Challenge GetChallenge(string key)=>Catalogue.Find(key);
        public static void RegisterRewardManifest(string json,SkinDef skin)
        {
            var m=Codec.Decode<RewardManifest>(System.Text.Encoding.UTF8.GetBytes(json));m.Validate();
            // Validate runs first, then RegisterReward repeats its own checks; a missing
            // RequiredPlugins becomes an empty array.
            RegisterReward(new SkinProviderBinding{SchemaVersion=m.SchemaVersion,ProviderId=m.ProviderId,SurvivorKey=m.SurvivorKey,ChallengeKey=m.ChallengeKey,RewardFamily=m.RewardFamily,EntitlementId=m.EntitlementId,SkinProviderId=m.SkinProviderId,SkinDefName=m.SkinDefName,Skin=skin,RequiredPlugins=m.RequiredPlugins??Array.Empty<string>()});
        }
        public static void RegisterReward(SkinProviderBinding b)
        {
            if(Frozen)throw new InvalidOperationException("Reward registration is closed; restart required");
            // !b.Skin uses Unity's object truth test, so a destroyed SkinDef fails the same way as
            // null. The asset name must also equal SkinDefName.
            if(b==null||b.SchemaVersion!=1||!b.Skin||string.IsNullOrEmpty(b.SkinDefName)||b.Skin.name!=b.SkinDefName)throw new ArgumentException("Valid real SkinDef and schema 1 required");
            Catalogue.ValidateKey(b.ProviderId);Catalogue.ValidateKey(b.SkinProviderId);
            // GetEntitlementId throws for an unregistered survivor, so a reward needs its survivor
            // registered first.
            if(b.EntitlementId!=GetEntitlementId(b.SurvivorKey,b.ChallengeKey)||b.RewardFamily!=Catalogue.Find(b.ChallengeKey).Family)throw new ArgumentException("Manifest entitlement does not match challenge");
            // A skin that already has an unlockable is accepted only if that unlockable's
            // cachedName already equals the entitlement.
            if(b.Skin.unlockableDef&&b.Skin.unlockableDef.cachedName!=b.EntitlementId)throw new InvalidOperationException("Existing skin requirements must not be replaced");
            if(bindings.ContainsKey(b.SkinProviderId)||bindings.Values.Any(x=>x.Skin==b.Skin))throw new InvalidOperationException("Duplicate skin binding");
            // Each required id must be a key of Chainloader.PluginInfos, meaning the GUID of a
            // loaded plugin.
            if(b.RequiredPlugins.Any(p=>!Chainloader.PluginInfos.ContainsKey(p)))throw new InvalidOperationException("Missing skin provider dependency");
            // Every check runs before the Add, so a rejected binding leaves state unchanged and
            // raises no event.
            bindings.Add(b.SkinProviderId,b);ProviderAvailabilityChanged?.Invoke();
        }
        /// <summary>
        /// A missing plugin or ledger makes the chain yield null, which the == true comparison
        /// turns into false.
        /// </summary>
        public static bool IsEarned(LocalUser user,string entitlement){var p=Plugin.Instance;return p!=null&&p.GetLedger(user)?.State.Grants.Values.Any(g=>g.Entitlement==entitlement)==true;}
        public static Grant[] CompletionSnapshot(LocalUser user){var l=Plugin.Instance?.GetLedger(user);return l==null?Array.Empty<Grant>():l.State.Grants.Values.Select(Codec.Copy).ToArray();}
        internal static void Earned(string profile,string id)=>EntitlementEarned?.Invoke(profile,id);
        /// <summary>
        /// A null or destroyed def gives null. Otherwise the result is the first identity whose
        /// Definition is that def or whose aliases include its body prefab's name.
        /// </summary>
        internal static SurvivorIdentity Resolve(SurvivorDef def)=>def?survivors.Values.FirstOrDefault(s=>s.Definition==def||(def&&def.bodyPrefab&&s.BodyAliases.Contains(def.bodyPrefab.name))):null;
    }
}
