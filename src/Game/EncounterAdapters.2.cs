using BeyondMastery.Core;
using EntityStates;
using EntityStates.Missions.ChampRush;
using RoR2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace BeyondMastery.Game
{
  /// <summary>
  /// Tracks boss and event encounters on the server, at most one entry per challenge key, and turns
  /// a clean finish into Evidence. Every entry is dropped on scene change or Dispose.
  /// </summary>
  internal sealed class EncounterAdapters : IDisposable
  {
    private readonly Plugin plugin; private bool installed;
    private const string Brother="EntityStates.Missions.BrotherEncounter.";
    private const string Prov="EntityStates.Missions.ProvidenceBossEncounter.";
    private const string Harvester="EntityStates.Missions.ChampRush.";
    private const string Meridian="EntityStates.MeridianEvent.";
    private const string Wing="EntityStates.SolusWing2.";
    private const string Heart="EntityStates.SolusHeart.";
    private const string Scav="EntityStates.Missions.LunarScavengerEncounter.";
    /// <summary>
    /// Per-encounter record. Valid starts true and can only be cleared; once false the encounter
    /// can never complete.
    /// </summary>
    private sealed class Active
    {
      public string Key, Id, Scene;
      public int Machine, Karma;
      public HashSet<string> Phases=new HashSet<string>();
      public HashSet<string> Players=new HashSet<string>();
      public bool Valid=true;
    }
    private readonly Dictionary<string,Active> active=new Dictionary<string,Active>();
    public EncounterAdapters(Plugin plugin){this.plugin=plugin;}
    public void Install()
    { On.RoR2.EntityStateMachine.SetState += SetState;
      On.RoR2.VoidRaidGauntletController.OnBeginEncounter += VoidBegin;
      On.RoR2.VoidRaidGauntletController.SpawnOutroPortal += VoidEnd;
      CharacterBody.onBodyStartGlobal += BodyStart;
      On.RoR2.ScriptedCombatEncounter.BeginEncounter += ScriptedBegin;
      SceneManager.activeSceneChanged += SceneChanged; installed=true;
    }
    public void Clear(){active.Clear();}
    private void SceneChanged(Scene oldScene,Scene newScene){Clear();}
    /// <summary>
    /// With several encounters active, which key is returned follows dictionary order and is not
    /// defined by this code.
    /// </summary>
    internal string ActiveChallenge=>active.Values.FirstOrDefault()?.Key;
    internal bool HarvesterSecondPhase=>active.TryGetValue("anima_harvester",out Active a)&&a.Phases.Contains("EntityStates.Missions.ChampRush.ReaperFightSecondPhase");
    private static string Name(EntityState s)=>s?.GetType().FullName??"";
    /// <summary>
    /// Walks up the base types because DeclaredOnly alone would miss fields declared on a parent
    /// state class.
    /// </summary>
    private static object Field(object o,string name)
    { for(Type t=o?.GetType();t!=null;t=t.BaseType)
      { FieldInfo f=t.GetField(name,BindingFlags.DeclaredOnly|BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance);
        if(f!=null) return f.GetValue(o); }
      return null;
    }
    /// <summary>
    /// Reads the nextState the finishing state had queued, so a phase that was skipped or forced
    /// shows up as a type mismatch.
    /// </summary>
    private static Type Expected(EntityState s)=>(s?.GetType().GetProperty("nextState",BindingFlags.Public|BindingFlags.NonPublic|BindingFlags.Instance))?.GetValue(s) is EntityState n?n.GetType():null;
    /// <summary>
    /// A player body that starts mid-encounter is enrolled into every active encounter, so late
    /// joiners and respawns are counted.
    /// </summary>
    private void BodyStart(CharacterBody body)
    { if(!NetworkServer.active||!body||!body.isPlayerControlled)return;
      foreach(Active a in active.Values) Enroll(a); }
    /// <summary>
    /// Only participating player-team users whose body is in the active scene are added. Players is
    /// a set, so repeated enrolment adds nobody twice.
    /// </summary>
    private void Enroll(Active a)
    { plugin.BindPlayers();
      foreach(NetworkUser user in NetworkUser.readOnlyInstancesList)
      { if(!user.isParticipating||!user.master||user.master.teamIndex!=TeamIndex.Player)continue;
        CharacterBody body=user.master.GetBody();
        if(!body||body.gameObject.scene!=SceneManager.GetActiveScene())continue;
        string id=plugin.Player(user); if(id!=null)a.Players.Add(id);
      }
    }
    /// <summary>
    /// Idempotent: a second start for the same key returns the existing entry and ignores the new
    /// machine and phase.
    /// </summary>
    private Active Start(string key,EntityStateMachine machine,string phase)
    { if(active.TryGetValue(key,out Active existing))return existing;
      Active a=new Active{Key=key,Id=Guid.NewGuid().ToString("N"),
        Machine=machine?machine.GetInstanceID():0,
        Scene=SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName??"",
        Karma=key=="mithrix_karma8"&&KarmaManager.instance&&KarmaManager.instance.IsKarmaEnabled()?KarmaManager.instance.GetEffectiveKarma():0};
      a.Phases.Add(phase); active.Add(key,a); Enroll(a); return a;
    }
    /// <summary>
    /// Removes the entry before resolving, so each encounter produces at most one Evidence. Invalid
    /// entries stay put until the scene changes.
    /// </summary>
    private void Complete(string key,string resolution)
    { if(!active.TryGetValue(key,out Active a)||!a.Valid||plugin.Current==null)return; active.Remove(key);
      plugin.Resolve(new Evidence{Encounter=a.Id,Challenge=key,Run=plugin.Current.Id,Timeline=plugin.Current.Timeline,Scene=a.Scene,Karma=a.Karma,
        Adapter="ror2.1189835d-0fbe-45e7-8dc9-17f7e9a40d5b.v1",Resolution=resolution,Complete=true,Phases=a.Phases.OrderBy(x=>x).ToArray(),Participants=a.Players.ToArray(),Utc=DateTime.UtcNow.ToString("o")});
    }
    private void SetState(On.RoR2.EntityStateMachine.orig_SetState orig,EntityStateMachine self,EntityState next)
    { EntityState previous=self.state;string before=Name(previous),after=Name(next);
      Type expected=null;bool finished=false;
      // The old state has to be read before orig runs, because orig replaces self.state.
      if(NetworkServer.active&&plugin.Current!=null&&!plugin.Current.Ended)
      { try{expected=Expected(previous);finished=(Field(previous,"finishedServer") as bool?).GetValueOrDefault()||
        (Field(previous,"spawnedNextState") as bool?).GetValueOrDefault();}catch(Exception e){plugin.Warn("Phase adapter unavailable: "+e.Message);} }
      orig(self,next);
      // If orig did not actually install next, for example because another hook redirected it, the
      // transition is not observed.
      if(!NetworkServer.active||plugin.Current==null||plugin.Current.Ended||!ReferenceEquals(self.state,next))return;
      try{Observe(self,previous,before,after,expected,finished);}catch(Exception e){plugin.Warn("Encounter evidence rejected: "+e.Message);}
    }
    private void Observe(EntityStateMachine self,EntityState previous,string before,string after,Type expected,bool finished)
    {
      SceneDef scene=SceneCatalog.GetSceneDefForCurrentScene(); if(!scene||self.gameObject.scene!=SceneManager.GetActiveScene())return;
      // Each row is key, state prefix and required scene name; an empty scene name means any
      // scene.
      foreach(string[] defn in new[]{new[]{"mithrix_karma8",Brother,"moon2"},
        new[]{"false_son",Meridian,"meridian"},new[]{"echo_of_providence",Prov,""}})
      { string key=defn[0],prefix=defn[1]; if(!after.StartsWith(prefix))continue;
        // A matching prefix in the wrong scene ends observation for this transition without trying
        // the other rows.
        if(defn[2]!=""&&scene.baseSceneName!=defn[2])return;
        if(key=="echo_of_providence"&&!self.GetComponent<ProvidenceEncounterController>())return;
        if(after==prefix+"Phase1") Start(key,self,after);
        if(!active.TryGetValue(key,out Active a)||a.Machine!=self.GetInstanceID())return;
        // Leaving a Phase state early, or to a state other than the queued one, permanently
        // invalidates the run.
        if(before.StartsWith(prefix+"Phase")&&(expected!=self.state.GetType()||!finished))a.Valid=false;
        a.Phases.Add(after);
        if((after==prefix+"EncounterFinished"||after==prefix+"MeridianEventCleared")&&
          (before==prefix+"BossDeath" || (key=="false_son" && expected==self.state.GetType() && finished)))Complete(key,after);
        return;
      }
      if(after.StartsWith(Harvester))
      { ChampRushMissionController controller=self.GetComponent<ChampRushMissionController>();
        if(!controller)return; if(after=="EntityStates.Missions.ChampRush.ReaperFight")Start("anima_harvester",self,after);
        if(!active.TryGetValue("anima_harvester",out Active a)||a.Machine!=self.GetInstanceID())return;
        a.Phases.Add(after);
        if(after=="EntityStates.Missions.ChampRush.Aftermath"&&before=="EntityStates.Missions.ChampRush.ReaperFightSecondPhase"&&
          a.Phases.Contains("EntityStates.Missions.ChampRush.ReaperFight")&&a.Phases.Contains("EntityStates.Missions.ChampRush.ReaperSpawnSecondPhase")&&
          controller.reaperFirstPhase&&controller.reaperSecondPhase&&controller.reaperFirstPhase.combatSquad.memberCount==0&&controller.reaperSecondPhase.combatSquad.memberCount==0)Complete("anima_harvester",after);
        // A failed Harvester mission is discarded silently, so a later ReaperFight can start
        // afresh.
        if(after=="EntityStates.Missions.ChampRush.FailChampRush")active.Remove("anima_harvester");
        return;
      }
      if(after.StartsWith(Wing))
      { if(!self.GetComponent<RoR2.SolusWing.SolutionalHauntMissionController2>())return;
        if(after=="EntityStates.SolusWing2.Mission1Tunnel")Start("solus_wing",self,after);
        if(!active.TryGetValue("solus_wing",out Active a)||a.Machine!=self.GetInstanceID())return;
        a.Phases.Add(after);
        if(after=="EntityStates.SolusWing2.Mission5Death"&&before=="EntityStates.SolusWing2.Mission4Desperation"&&
          a.Phases.Contains("EntityStates.SolusWing2.Mission2Fight")&&a.Phases.Contains("EntityStates.SolusWing2.Mission3Darkness"))Complete("solus_wing",after);
        return;
      }
      if(after.StartsWith(Heart))
      { SolusWebMissionController web=UnityEngine.Object.FindObjectOfType<SolusWebMissionController>();
        if(!web)return; if(web.phaseStateMachine==self&&after=="EntityStates.SolusHeart.Phase0.Mission0")Start("collective",self,after);
        if(!active.TryGetValue("collective",out Active a))return; if(web.phaseStateMachine==self)a.Phases.Add(after);
        if(web.offeringMaster&&self.gameObject==web.offeringMaster.GetBodyObject()&&a.Phases.Contains("EntityStates.SolusHeart.Death.MissionCompleted"))
        { string key=after=="EntityStates.SolusHeart.Death.SolusHeartFinaleSequence+OfferingAccepted"?"collective_accept":
            after=="EntityStates.SolusHeart.Death.SolusHeartFinaleSequence+Death"?"collective_reject":null;
          // The collective entry is re-keyed to the chosen ending, so accept and reject each
          // resolve as their own challenge.
          if(key!=null){active.Remove("collective");a.Key=key;a.Phases.Add(after);active[key]=a;Complete(key,after);} }
        return;
      }
      // Twisted Scavenger counts only in limbo and only when a lunar scav squad has actually
      // spawned.
      if(after.StartsWith(Scav)&&scene.baseSceneName=="limbo")
      { if(after=="EntityStates.Missions.LunarScavengerEncounter.WaitForAllMonstersDead"&&
            UnityEngine.Object.FindObjectsOfType<ScriptedCombatEncounter>().Any(c=>c.hasSpawnedServer&&c.combatSquad&&c.combatSquad.readOnlyMembersList.Any(m=>m&&LunarBody(m.GetBody()))))
            Start("twisted_scavenger",self,after);
        if(after=="EntityStates.Missions.LunarScavengerEncounter.FadeOut"&&
          before=="EntityStates.Missions.LunarScavengerEncounter.WaitForAllMonstersDead"&&
          TeamComponent.GetTeamMembers(TeamIndex.Monster).Count==0)Complete("twisted_scavenger",after);
      }
    }
    private static bool LunarBody(CharacterBody body)=>body&&new[]{"ScavLunar1Body","ScavLunar2Body","ScavLunar3Body","ScavLunar4Body"}.Contains(BodyCatalog.GetBodyName(body.bodyIndex));
    /// <summary>
    /// Second way to start twisted_scavenger: covers a squad that begins after the state machine
    /// has already entered WaitForAllMonstersDead.
    /// </summary>
    private void ScriptedBegin(On.RoR2.ScriptedCombatEncounter.orig_BeginEncounter orig,ScriptedCombatEncounter self)
    { orig(self);
      if(!NetworkServer.active||plugin.Current==null||SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName!="limbo"||
        !self.combatSquad||!self.combatSquad.readOnlyMembersList.Any(m=>m&&LunarBody(m.GetBody())))return;
      EntityStateMachine machine=UnityEngine.Object.FindObjectsOfType<EntityStateMachine>()
        .FirstOrDefault(m=>Name(m.state)=="EntityStates.Missions.LunarScavengerEncounter.WaitForAllMonstersDead");
      if(machine)Start("twisted_scavenger",machine,Name(machine.state));
    }
    private void VoidBegin(On.RoR2.VoidRaidGauntletController.orig_OnBeginEncounter orig,VoidRaidGauntletController self,ScriptedCombatEncounter encounter,int index)
    { orig(self,encounter,index);
      if(!NetworkServer.active||plugin.Current==null||self!=VoidRaidGauntletController.instance||index<0||index>=self.phaseEncounters.Length||self.phaseEncounters[index]!=encounter)return;
      // No state machine, so Machine is 0. Each phase index that begins is added to the phase set.
      Start("voidling",null,"phase:"+index).Phases.Add("phase:"+index);
    }
    private void VoidEnd(On.RoR2.VoidRaidGauntletController.orig_SpawnOutroPortal orig,VoidRaidGauntletController self)
    { orig(self); if(!NetworkServer.active||self!=VoidRaidGauntletController.instance||!active.TryGetValue("voidling",out Active a))return;
      // Every phase index must have begun and its squad must be empty. An empty phase list never
      // completes.
      if(self.phaseEncounters.Length>0&&Enumerable.Range(0,self.phaseEncounters.Length).All(i=>
        a.Phases.Contains("phase:"+i)&&self.phaseEncounters[i]&&self.phaseEncounters[i].combatSquad.memberCount==0))
        Complete("voidling","VoidRaidGauntletController.SpawnOutroPortal:all-phase-squads-resolved");
    }
    public void Dispose()
    { if(!installed)return;
      On.RoR2.EntityStateMachine.SetState-=SetState; On.RoR2.VoidRaidGauntletController.OnBeginEncounter-=VoidBegin; On.RoR2.VoidRaidGauntletController.SpawnOutroPortal-=VoidEnd;
      CharacterBody.onBodyStartGlobal-=BodyStart; On.RoR2.ScriptedCombatEncounter.BeginEncounter-=ScriptedBegin; SceneManager.activeSceneChanged-=SceneChanged; Clear(); }
  }
}
