/*
 * Connects the plugin's current run to ProperSave. When a save is gathered, an unfinished run is
 * checkpointed and stored as Base64 under a fixed key. When loading ends, that run is restored and
 * the state is broadcast. Install must come first, because both handlers read the stored plugin.
 */
using System;
using System.Collections.Generic;
using ProperSave;
using BeyondMastery.Persistence;
using System.Runtime.CompilerServices;

namespace BeyondMastery.Game
{
    internal static class ProperSaveBridge
    {
        private const string Key = "com.valnetix.beyondmastery.run.v1";
        private static Plugin plugin;
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Install(Plugin p) { plugin = p; SaveFile.OnGatherSaveData += Gather; Loading.OnLoadingEnded += Loaded; }
        /// <summary>
        /// A null or ended run writes nothing, so loading that save later yields no run.
        /// </summary>
        private static void Gather(Dictionary<string, object> data) { if (plugin.Current != null && !plugin.Current.Ended) data[Key] = Convert.ToBase64String(Checkpoints.Save(plugin.Current)); }
        private static void Loaded(SaveFile file)
        {
            // Encounters are cleared before the restore. An empty value means no run, and any
            // decode or restore failure drops the run without undoing the clear.
            try { var v = file.TryGetModdedData<string>(Key); plugin.Encounters.Clear(); plugin.Current = string.IsNullOrEmpty(v) ? null : Checkpoints.Restore(Convert.FromBase64String(v)); plugin.Network.BroadcastState(); }
            catch (Exception ex) { plugin.Current = null; plugin.Warn("Run checkpoint rejected; permanent grants retained: " + ex.Message); }
        }
        /// <summary>
        /// This returns early when Install never ran, so repeat calls are harmless.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] public static void Uninstall() { if (plugin == null) return; SaveFile.OnGatherSaveData -= Gather; Loading.OnLoadingEnded -= Loaded; plugin = null; }
    }
}
