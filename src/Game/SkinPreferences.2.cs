using System;
using System.Linq;
using RoR2;
using BeyondMastery.Persistence;
using BeyondMastery.API;

namespace BeyondMastery.Game
{
    internal static class SkinPreferences
    {
        private static bool applying;
        internal static void Install() => UserProfile.onLoadoutChangedGlobal += Changed;
        internal static void Uninstall() => UserProfile.onLoadoutChangedGlobal -= Changed;

        // Enable/disable is state, including "no provider". Selection is taken from
        // the native game setting, never a hardcoded survivor/provider pairing.
        private static void Changed(UserProfile profile)
        {
            // The applying flag stops SetLoadout calls made by Reconcile from being read back here
            // as user choices.
            if (applying || Plugin.Instance == null) return;
            var user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.userProfile == profile); if (user == null) return;
            var ledger = Plugin.Instance.GetLedger(user); if (ledger == null) return;
            try { foreach (var survivor in BeyondMasteryAPI.Survivors.Where(s => s.Definition && s.Definition.bodyPrefab)) {
                var body = BodyCatalog.FindBodyIndex(survivor.Definition.bodyPrefab);
                var skin = SkinCatalog.GetBodySkinDef(body, (int)profile.loadout.bodyLoadoutManager.GetSkinIndex(body));
                // A skin with no matching provider records an empty string. That empty value is
                // kept deliberately as the "no provider" state rather than being removed.
                string provider = BeyondMasteryAPI.Providers.FirstOrDefault(p => p.Skin == skin)?.SkinProviderId ?? "";
                // The active setting is only written when it changes. The preferred setting keeps
                // the last non-empty provider so it can be restored later.
                var key = "cosmetic.active." + survivor.Key; if (!ledger.State.Settings.TryGetValue(key, out var old) || old != provider) { ledger.SetSetting(key, provider); if (provider != "") ledger.SetSetting("cosmetic.preferred." + survivor.Key, provider); }
            } } catch (Exception ex) { Plugin.Instance.Warn("Cosmetic preference not saved: " + ex.Message); }
        }

        /// <summary>
        /// Applies the stored active provider per survivor to a copy of the loadout. The profile is
        /// written once, and only if some survivor changed.
        /// </summary>
        internal static void Reconcile(LocalUser user, Ledger ledger)
        {
            if (applying) return; applying = true;
            try { var loadout = new Loadout(); user.userProfile.CopyLoadout(loadout); bool changed = false;
                foreach (var survivor in BeyondMasteryAPI.Survivors.Where(s => s.Definition && s.Definition.bodyPrefab)) {
                if (!ledger.State.Settings.TryGetValue("cosmetic.active." + survivor.Key, out var provider) || provider == "") continue;
                var id = BeyondMasteryAPI.Providers.FirstOrDefault(e => e.SkinProviderId == provider);
                var body = BodyCatalog.FindBodyIndex(survivor.Definition.bodyPrefab);
                // A stored provider that is no longer registered falls back to skin index 0 for
                // that body.
                if (id == null) { loadout.bodyLoadoutManager.SetSkinIndex(body, 0); changed = true; continue; }
                // The provider's skin is not applied unless the ledger holds a grant for its
                // entitlement.
                if (!ledger.State.Grants.Values.Any(g => g.Entitlement == id.EntitlementId)) continue;
                var skin = SkinCatalog.FindLocalSkinIndexForBody(body, id.Skin); if (skin >= 0) { loadout.bodyLoadoutManager.SetSkinIndex(body, (uint)skin); changed = true; }
            } if (changed) user.userProfile.SetLoadout(loadout); } finally { applying = false; }
        }
        internal static void RestorePreference(LocalUser user, SurvivorIdentity survivor)
        {
            var ledger = Plugin.Instance.GetLedger(user);
            // Restores the last non-empty provider as active, but only if it is still registered
            // and its entitlement is still granted.
            if (ledger == null || !ledger.State.Settings.TryGetValue("cosmetic.preferred." + survivor.Key, out var provider)) return;
            var binding = BeyondMasteryAPI.Providers.FirstOrDefault(b => b.SkinProviderId == provider);
            if (binding == null || !ledger.State.Grants.Values.Any(g => g.Entitlement == binding.EntitlementId)) return;
            ledger.SetSetting("cosmetic.active." + survivor.Key, provider); Reconcile(user, ledger);
        }
    }
}
