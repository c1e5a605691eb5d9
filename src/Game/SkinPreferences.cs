/*
 * Keeps each local player's chosen reward skin in step between the game's loadout and that
 * player's ledger settings. When the game reports a loadout change, Changed looks up each tracked
 * survivor's current skin, maps it to a provider id and records it as the active choice. A
 * non-empty id is also recorded as the preferred choice. Reconcile works the other way, writing
 * stored active choices back into the profile's loadout. The shared applying flag stops the
 * loadout event that Reconcile raises from being recorded again. Install must run before any
 * changes are tracked.
 */
using System;
using System.Linq;
using BeyondMastery.API;
using BeyondMastery.Persistence;
using RoR2;

namespace BeyondMastery.Game
{
    internal static class SkinPreferences
    {
        /// <summary>
        /// Set only while Reconcile runs, so Changed ignores the loadout event raised by
        /// Reconcile's own SetLoadout call.
        /// </summary>
        private static bool applying;

        internal static void Install() { UserProfile.onLoadoutChangedGlobal += Changed; }
        internal static void Uninstall() { UserProfile.onLoadoutChangedGlobal -= Changed; }

        private static void Changed(UserProfile profile)
        {
            if (applying || Plugin.Instance == null) return;
            // Only profiles that belong to a local user are handled; any other profile returns
            // early.
            var user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.userProfile == profile);
            if (user == null) return;
            var ledger = Plugin.Instance.GetLedger(user);
            if (ledger == null) return;
            try
            {
                foreach (var s in BeyondMasteryAPI.Survivors.Where(s => s.Definition && s.Definition.bodyPrefab))
                {
                    var body = BodyCatalog.FindBodyIndex(s.Definition.bodyPrefab);
                    var skin = SkinCatalog.GetBodySkinDef(body, (int)profile.loadout.bodyLoadoutManager.GetSkinIndex(body));
                    // A skin that no provider binds to yields "", which records that no reward
                    // skin is active for this survivor.
                    var provider = BeyondMasteryAPI.Providers.FirstOrDefault(p => p.Skin == skin)?.SkinProviderId ?? "";
                    var key = "cosmetic.active." + s.Key;
                    // The setting is written only when the stored value differs, so repeated
                    // events with the same skin leave the ledger untouched.
                    if (!ledger.State.Settings.TryGetValue(key, out var value) || value != provider)
                    {
                        ledger.SetSetting(key, provider);
                        // The preferred key keeps the last non-empty choice. Switching to a plain
                        // skin clears the active key but leaves the preferred one for
                        // RestorePreference.
                        if (provider != "") ledger.SetSetting("cosmetic.preferred." + s.Key, provider);
                    }
                }
            }
            catch (Exception ex) { Plugin.Instance.Warn("Cosmetic preference not saved: " + ex.Message); }
        }

        internal static void Reconcile(LocalUser user, Ledger ledger)
        {
            if (applying) return;
            applying = true;
            try
            {
                // Works on a copy of the profile's loadout so that all survivors can be changed
                // and then applied with one SetLoadout call.
                var loadout = new Loadout();
                user.userProfile.CopyLoadout(loadout);
                var changed = false;
                foreach (var s in BeyondMasteryAPI.Survivors.Where(s => s.Definition && s.Definition.bodyPrefab))
                {
                    // A missing or empty active setting leaves that survivor's current skin as it
                    // is.
                    if (!ledger.State.Settings.TryGetValue("cosmetic.active." + s.Key, out var provider) || provider == "") continue;
                    var binding = BeyondMasteryAPI.Providers.FirstOrDefault(b => b.SkinProviderId == provider);
                    var body = BodyCatalog.FindBodyIndex(s.Definition.bodyPrefab);
                    // A stored provider id that no longer has a binding resets the survivor to
                    // skin index 0.
                    if (binding == null) { loadout.bodyLoadoutManager.SetSkinIndex(body, 0u); changed = true; }
                    else if (ledger.State.Grants.Values.Any(g => g.Entitlement == binding.EntitlementId))
                    {
                        // The skin is applied only if the ledger holds a grant with the binding's
                        // entitlement. A negative index means the skin isn't found for this body,
                        // and the slot is left unchanged.
                        var index = SkinCatalog.FindLocalSkinIndexForBody(body, binding.Skin);
                        if (index >= 0) { loadout.bodyLoadoutManager.SetSkinIndex(body, (uint)index); changed = true; }
                    }
                }
                // SetLoadout is called only when something changed, so no loadout event fires
                // otherwise.
                if (changed) user.userProfile.SetLoadout(loadout);
            }
            finally { applying = false; }
        }

        internal static void RestorePreference(LocalUser user, SurvivorIdentity survivor)
        {
            var ledger = Plugin.Instance.GetLedger(user);
            if (ledger == null || !ledger.State.Settings.TryGetValue("cosmetic.preferred." + survivor.Key, out var provider)) return;
            var binding = BeyondMasteryAPI.Providers.FirstOrDefault(b => b.SkinProviderId == provider);
            // Nothing changes unless the preferred provider is still bound and the player is still
            // entitled to it.
            if (binding == null || !ledger.State.Grants.Values.Any(g => g.Entitlement == binding.EntitlementId)) return;
            ledger.SetSetting("cosmetic.active." + survivor.Key, provider);
            Reconcile(user, ledger);
        }
    }
}
