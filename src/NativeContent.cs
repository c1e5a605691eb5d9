/*
 * Supplies the mod's unlockables and achievements to the game. Construction scans the game
 * assembly for the official survivor fields, registers them under stable ids, and subscribes to
 * content-pack and achievement collection. Loading static content freezes the API roster, creates
 * one UnlockableDef per survivor and challenge, and attaches them to provider skins. Achievement
 * collection then adds a matching AchievementDef for each pair, and its reward points at that
 * unlockable's entitlement id.
 */
using System.Collections;namespace BeyondMastery.Game;
using System.Collections.Generic;using System.Linq;using System.Reflection;using RoR2;using RoR2.ContentManagement;using R2API;using BeyondMastery.API;using BeyondMastery.Core;
/// <summary>
/// Installs no events and never meets its requirements, so it cannot complete by itself.
/// </summary>
public sealed class NativeAchievement:RoR2.Achievements.BaseAchievement{public override void OnInstall(){}public override void OnUninstall(){}public override bool UserMeetsRequirements(){return false;}}
/// <summary>
/// Keyed by entitlement id. It is filled during static loading, and skin bindings and the pack read
/// from it.
/// </summary>
internal sealed class NativeContent:IContentPackProvider,System.IDisposable{public string identifier=>"com.valnetix.beyondmastery";readonly ContentPack pack=new();internal readonly Dictionary<string,UnlockableDef> Unlockables=new();
 public NativeContent(){
  // Register only publicly meaningful official SurvivorDef fields.
  foreach(var declaring in typeof(Run).Assembly.GetTypes().Where(t=>t.IsNested&&t.Name=="Survivors"&&(t.DeclaringType.Name=="RoR2Content"||t.DeclaringType.Name.StartsWith("DLC")))){
   foreach(var field in declaring.GetFields(BindingFlags.Public|BindingFlags.Static).Where(f=>f.FieldType==typeof(SurvivorDef))){
    // For example, the field Mage registers as ror2.artificer, and an unlisted field such as
    // Huntress becomes ror2.huntress.
    var id=Special.TryGetValue(field.Name,out var special)?special:field.Name.ToLowerInvariant();
    // The type and field name are stored joined by "::" and split again in ResolveRoster.
    BeyondMasteryAPI.RegisterOfficial("ror2."+id,declaring.FullName+"::"+field.Name);
   }
  }
  ContentManager.collectContentPackProviders+=Collect;
  RoR2BepInExPack.VanillaFixes.SaferAchievementManager.OnCollectAchievementDefs+=Achievements;
 }
 void Collect(ContentManager.AddContentPackProviderDelegate add){add(this);}
 /// <summary>
 /// The roster is frozen before it is enumerated, so the set of unlockables matches the survivors
 /// seen here. The pack identifier is assigned through its non-public setter by reflection.
 /// </summary>
 public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args){BeyondMasteryAPI.Frozen=true;typeof(ContentPack).GetProperty("identifier",BindingFlags.Instance|BindingFlags.Public).GetSetMethod(true).Invoke(pack,new object[]{identifier});
  // Two survivor and challenge pairs that produce the same entitlement id make Add throw.
  foreach(var survivor in BeyondMasteryAPI.Survivors)foreach(var challenge in Catalogue.Challenges){var id=Catalogue.Entitlement(survivor.Key,challenge.Key);var def=UnityEngine.ScriptableObject.CreateInstance<UnlockableDef>();def.cachedName=id;def.nameToken=id+".name";LanguageAPI.Add(def.nameToken,"Beyond Mastery cosmetic entitlement");def.getHowToUnlockString=()=>"Complete the associated Beyond Mastery challenge on Monsoon or official Eclipse.";def.getUnlockedString=()=>"Achievement complete. Cosmetic entitlement earned; skin pack availability is shown in Beyond Mastery.";Unlockables.Add(id,def);}
  // Throws if a binding names an entitlement that was not generated above.
  foreach(var binding in BeyondMasteryAPI.Providers)binding.Skin.unlockableDef=Unlockables[binding.EntitlementId];
  pack.unlockableDefs.Add(Unlockables.Values.ToArray());args.ReportProgress(1);yield break;}
 public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args){ContentPack.Copy(pack,args.output);args.ReportProgress(1);yield break;}public IEnumerator FinalizeAsync(FinalizeAsyncArgs args){args.ReportProgress(1);yield break;}
 void Achievements(List<string> identifiers,Dictionary<string,AchievementDef> map,List<AchievementDef> defs){
  // Definitions must be resolved first because names and icons come from them.
  ResolveRoster();
  foreach(var survivor in BeyondMasteryAPI.Survivors)foreach(var challenge in Catalogue.Challenges){var id=Catalogue.Achievement(survivor.Key,challenge.Key);if(map.ContainsKey(id))throw new System.InvalidOperationException("Duplicate achievement "+id);
   // The challenge number is its one-based position in the catalogue. The survivor key replaces
   // the display name when no definition resolved.
   LanguageAPI.Add(id+".name","Beyond Mastery: "+(survivor.Definition?Language.GetString(survivor.Definition.displayNameToken):survivor.Key)+" / Challenge "+(System.Array.IndexOf(Catalogue.Challenges,challenge)+1));
   LanguageAPI.Add(id+".description","Complete this survivor's major encounter objective on Monsoon or official Eclipse. Open Beyond Mastery for spoiler-controlled requirements and guidance.");
   var def=new AchievementDef{identifier=id,unlockableRewardIdentifier=Catalogue.Entitlement(survivor.Key,challenge.Key),nameToken=id+".name",descriptionToken=id+".description",type=typeof(NativeAchievement),childAchievementIdentifiers=System.Array.Empty<string>()};
   // An icon is set only when the portrait is a Texture2D. The sprite spans the whole texture with
   // a centred pivot.
   if(survivor.Definition&&survivor.Definition.bodyPrefab){var body=survivor.Definition.bodyPrefab.GetComponent<CharacterBody>();if(body&&body.portraitIcon&&body.portraitIcon is UnityEngine.Texture2D texture)def.SetAchievedIcon(UnityEngine.Sprite.Create(texture,new UnityEngine.Rect(0,0,texture.width,texture.height),new UnityEngine.Vector2(.5f,.5f)));}
   // All three collections receive the same def so they stay consistent.
   identifiers.Add(id);map.Add(id,def);defs.Add(def);}}
 /// <summary>
 /// A native field always overwrites the definition. Otherwise an unset definition is matched by
 /// body prefab name against the aliases and stays null when nothing matches.
 /// </summary>
 internal static void ResolveRoster(){foreach(var s in BeyondMasteryAPI.Survivors){if(s.NativeField!=null){var parts=s.NativeField.Split(new[]{"::"},System.StringSplitOptions.None);s.Definition=(SurvivorDef)typeof(Run).Assembly.GetType(parts[0]).GetField(parts[1]).GetValue(null);}else if(!s.Definition)s.Definition=SurvivorCatalog.allSurvivorDefs.FirstOrDefault(d=>d.bodyPrefab&&s.BodyAliases.Contains(d.bodyPrefab.name));}}
 public void Dispose(){ContentManager.collectContentPackProviders-=Collect;RoR2BepInExPack.VanillaFixes.SaferAchievementManager.OnCollectAchievementDefs-=Achievements;}
 /// <summary>
 /// Keys are the game's field names, and values are the ids used after the "ror2." prefix.
 /// </summary>
 static readonly Dictionary<string,string>Special=new(){{"Croco","acrid"},{"Engi","engineer"},{"Mage","artificer"},{"Merc","mercenary"},{"Toolbot","mul_t"},{"Treebot","rex"},{"Bandit2","bandit"},{"VoidSurvivor","void_fiend"},{"DroneTech","operator"},{"Enforcer2","enforcer"},{"FalseSon","false_son"}};}
