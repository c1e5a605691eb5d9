/*
 * Follows the Prime Meridian event on the server by hooking its node-gate and cleared-state
 * handlers, and records which living players take part in it. Gate states become phases 1 to 3,
 * and a tracking record starts only on phase 1 for the current run and that event controller. Each
 * accepted phase, and a half-second sample while the event is active, adds every living
 * participating player to that record. When the same controller reports the event cleared, the
 * record is handed to the plugin as evidence, or a warning is logged if the phases were not all
 * seen.
 */
using BeyondMastery.Core;
using RoR2;
using UnityEngine.Networking;
namespace BeyondMastery.Game;
internal sealed class MeridianObserver(Plugin plugin){readonly Plugin plugin=plugin;MeridianEventTriggerInteraction controller;RunState run;MeridianProgress progress;float nextSample;public bool Installed{get;private set;}
 /// <summary>
 /// True only while the tracked run is still the plugin's current run, the controller object still
 /// exists, and the recorded phase lies between 1 and 3.
 /// </summary>
 internal bool Active=>Installed&&run==plugin.Current&&controller&&progress!=null&&progress.Phase>=1&&progress.Phase<=3;
 /// <summary>
 /// Throws the contract's MissingMemberException before hooking anything when the game lacks a
 /// member the observer needs.
 /// </summary>
 internal void Install(){EncounterContracts.Require("false_son",typeof(Run).Assembly.GetType);On.RoR2.MeridianEventTriggerInteraction.HandleNodeGateActivation+=PhaseChanged;On.RoR2.MeridianEventTriggerInteraction.HandleMeridianEventClearedState+=Cleared;Installed=true;}
 /// <summary>
 /// The original handler runs first, so the game applies the state even when tracking bails out or
 /// throws. A newly chosen event drops the record. A later phase for a different run or controller
 /// is ignored because only phase 1 creates a record. Players are enrolled only when Observe
 /// actually moved the record to this phase.
 /// </summary>
 void PhaseChanged(On.RoR2.MeridianEventTriggerInteraction.orig_HandleNodeGateActivation orig,MeridianEventTriggerInteraction self,MeridianEventState state){orig(self,state);try{if(!NetworkServer.active||plugin.Current==null||plugin.Current.Ended||self!=MeridianEventTriggerInteraction.instance||SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName!="meridian")return;if(state==MeridianEventState.NewMeridianEventChosen){progress=null;return;}int phase=state switch{MeridianEventState.MeridianEventWaveActive=>1,MeridianEventState.BossWaveActive=>2,MeridianEventState.PostEventChest=>3,_=>0};if(phase==0)return;if(phase==1&&(run!=plugin.Current||controller!=self||progress==null)){run=plugin.Current;controller=self;progress=new MeridianProgress();plugin.Trace("False Son encounter began on "+run.Difficulty);}if(run!=plugin.Current||controller!=self||progress==null)return;progress.Observe(phase);if(progress.Phase==phase)Enroll();}catch(System.Exception ex){plugin.Warn("False Son phase unavailable: "+ex.Message);}}
 /// <summary>
 /// Unscaled time keeps the half-second spacing steady under pause or slowed time scale.
 /// </summary>
 internal void Sample(){if(!Active||!NetworkServer.active||run.Ended||UnityEngine.Time.unscaledTime<nextSample)return;nextSample=UnityEngine.Time.unscaledTime+.5f;Enroll();}
 /// <summary>
 /// A player counts only if participating, on the player team and with a live body; users without a
 /// mapped id are skipped.
 /// </summary>
 void Enroll(){plugin.BindPlayers();foreach(var user in NetworkUser.readOnlyInstancesList)if(user.isParticipating&&user.master&&user.master.teamIndex==TeamIndex.Player){var body=user.master.GetBody();if(body&&body.healthComponent&&body.healthComponent.alive){var id=plugin.Player(user);if(id!=null)progress.Players.Add(id);}}}
 /// <summary>
 /// The evidence key includes the game module's version id, which ties a completion to the exact
 /// game build. No warning is logged when the record already stands at phase 4.
 /// </summary>
 void Cleared(On.RoR2.MeridianEventTriggerInteraction.orig_HandleMeridianEventClearedState orig,MeridianEventTriggerInteraction self){orig(self);try{if(!NetworkServer.active||run==null||plugin.Current!=run||run.Ended||controller!=self||self!=MeridianEventTriggerInteraction.instance||self.NetworkmeridianEventState!=MeridianEventState.MeridianEventCleared||SceneCatalog.GetSceneDefForCurrentScene()?.baseSceneName!="meridian")return;var evidence=progress?.Complete(run,"ror2.meridian.v2."+typeof(Run).Module.ModuleVersionId);if(evidence!=null)plugin.Resolve(evidence);else if(!(progress?.Phase==4))plugin.Warn("Prime Meridian cleared without a complete observed phase sequence.");}catch(System.Exception ex){plugin.Warn("False Son completion could not be recorded: "+ex.Message);}}
 /// <summary>
 /// The record is cleared even when nothing was installed, so a stale encounter can never be
 /// credited later.
 /// </summary>
 internal void Uninstall(){if(Installed){On.RoR2.MeridianEventTriggerInteraction.HandleNodeGateActivation-=PhaseChanged;On.RoR2.MeridianEventTriggerInteraction.HandleMeridianEventClearedState-=Cleared;}Installed=false;progress=null;}}
