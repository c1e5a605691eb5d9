/*
 * Builds an ObservedRoute for a local user from the live scene, karma, the cursed book spell slot,
 * Glass Frog state and plugin encounter data. The result is cached per user for one second of
 * unscaled time, and Clear empties that cache.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BeyondMastery.Core;
using RoR2;
using RoR2.Items;
using UnityEngine;

namespace BeyondMastery.Game;

internal static class ObservedRouteSource
{
    private static readonly Dictionary<LocalUser, Cached> cache = new();
    private sealed class Cached { public float At; public ObservedRoute Value; }
    internal static void Clear() => cache.Clear();
    internal static ObservedRoute Read(LocalUser user)
    {
        // A cached result younger than one second is returned unchanged.
        if (cache.TryGetValue(user, out var hit) && Time.unscaledTime-hit.At<1f) return hit.Value;
        var scene=SceneCatalog.GetSceneDefForCurrentScene(); var body=user.cachedBody;
        // With no scene def, Scene is empty. AtHarvesterExit requires the mission controller plus
        // anima_harvester evidence from the current scene in the user's viewed run.
        var r=new ObservedRoute{Scene=scene?scene.baseSceneName:"",Karma=KarmaManager.instance&&KarmaManager.instance.IsKarmaEnabled()?KarmaManager.instance.GetEffectiveKarma():0,AtLunarExit=scene&&scene.baseSceneName=="limbo",AtHarvesterExit=ChampRushMissionController.instance&&Plugin.Instance.ViewRun(user)?.Evidence.Any(e=>e.Challenge=="anima_harvester" && e.Scene==(scene?scene.baseSceneName:""))==true};
        var book=body?body.GetComponent<CursedBookBodyBehavior>():null; var die=DLC4Content.CursedBookSpells.Die;
        // The reincarnation flags stay false when the body has no cursed book or the Die spell has
        // no slot.
        if (book&&die&&die.itemDef) { var slot=book.GetSpellSlotFromItemIndex(die.itemDef.itemIndex); if (slot!=null){r.ReincarnationReady=slot.uses>0&&!slot.isConsumed;r.ReincarnationConsumed=slot.isConsumed;}}
        // Recovery is offered in every scene except limbo.
        r.CanRecover=!r.AtLunarExit;
        if (r.Scene=="moon2")
        {
            var frog=Object.FindObjectOfType<FrogController>(); if (frog&&frog.purchaseInteraction)
            {
                // petCount is read through reflection; if the field is absent, zero pets are
                // assumed, so the remaining count equals maxPets.
                var field=typeof(FrogController).GetField("petCount",BindingFlags.Instance|BindingFlags.Public|BindingFlags.NonPublic);
                int petted=field==null?0:(int)field.GetValue(frog);
                // The remaining pet count is clamped at zero.
                r.FrogCost=$"Glass Frog: {System.Math.Max(0,frog.maxPets-petted)} pets remaining; {frog.purchaseInteraction.cost} per pet ({frog.purchaseInteraction.costType}).";
            }
        }
        r.ActiveChallenge=Plugin.Instance.ActiveChallenge;
        r.HarvesterSecondPhase=Plugin.Instance.Encounters.HarvesterSecondPhase;
        cache[user]=new(){At=Time.unscaledTime,Value=r}; return r;
    }
}
