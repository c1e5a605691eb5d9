/*
 * Finds survivor definition fields in the game assembly by reflection, registers them, and then
 * provides one unlockable and one achievement for every survivor and challenge pair. The
 * constructor subscribes to content pack collection and achievement collection, and Dispose
 * removes both handlers. LoadStaticContentAsync builds the unlockables, keyed by entitlement id,
 * and attaches them to provider skins. Achievements first resolves each survivor's definition,
 * then builds achievement definitions that point back to those unlockables through the same
 * entitlement id.
 */
using RoR2;
using RoR2.ContentManagement;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace BeyondMastery.Game
{
  internal sealed class NativeContent: IContentPackProvider, IDisposable
  {
    /// <summary>
    /// Gives the registry key for field names that differ from the key. Any other name is
    /// lowercased, so "Croco" becomes "ror2.acrid" while "Huntress" becomes "ror2.huntress".
    /// </summary>
    private static readonly Dictionary<string,string> Special=new Dictionary<string,string>{
      ["Croco"]="acrid",["Engi"]="engineer",["Mage"]="artificer",["Merc"]="mercenary",["Toolbot"]="mul_t",
      ["Treebot"]="rex",["Bandit2"]="bandit",["VoidSurvivor"]="void_fiend",["DroneTech"]="operator",["Enforcer2"]="enforcer",["FalseSon"]="false_son"};
    public string identifier=>"com.valnetix.beyondmastery"; private readonly ContentPack pack=new ContentPack();
    internal readonly Dictionary<string,UnlockableDef> Unlockables=new Dictionary<string,UnlockableDef>();
    public NativeContent()
    {
      Assembly game=typeof(Run).Assembly;
      // Scans only nested types named Survivors whose declaring type is RoR2Content or starts with
      // DLC. It records "TypeFullName::FieldName", which ResolveRoster later splits to read the
      // field.
      foreach(Type container in game.GetTypes().Where(t=>t.IsNested&&t.Name=="Survivors"&&(t.DeclaringType.Name=="RoR2Content"||t.DeclaringType.Name.StartsWith("DLC"))))
        foreach(FieldInfo field in container.GetFields(BindingFlags.Public|BindingFlags.Static).Where(f=>f.FieldType==typeof(SurvivorDef)))
        {
          string key=Special.TryGetValue(field.Name,out string value)?value:field.Name.ToLowerInvariant();
          API.BeyondMasteryAPI.RegisterOfficial("ror2."+key,container.FullName+"::"+field.Name);
        }
      ContentManager.collectContentPackProviders+=Collect;
      RoR2BepInExPack.VanillaFixes.SaferAchievementManager.OnCollectAchievementDefs+=Achievements;
    }
    private void Collect(ContentManager.AddContentPackProviderDelegate add){add(this);}
    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
    { API.BeyondMasteryAPI.Frozen=true; pack.identifier=identifier;
      foreach(API.SurvivorIdentity s in API.BeyondMasteryAPI.Survivors) foreach(Core.Challenge c in Core.Catalogue.Challenges)
      { string id=Core.Catalogue.Entitlement(s.Key,c.Key); var u=ScriptableObject.CreateInstance<UnlockableDef>();
        u.cachedName=id;u.nameToken=id+".name";R2API.LanguageAPI.Add(u.nameToken,"Beyond Mastery cosmetic entitlement");
        u.getHowToUnlockString=()=>"Complete the associated Beyond Mastery challenge on Monsoon or official Eclipse.";
        u.getUnlockedString=()=>"Achievement complete. Cosmetic entitlement earned; skin pack availability is shown in Beyond Mastery.";Unlockables.Add(id,u); }
      // Throws if a provider's EntitlementId is not one of the ids generated above.
      foreach(var provider in API.BeyondMasteryAPI.Providers) provider.Skin.unlockableDef=Unlockables[provider.EntitlementId];
      pack.unlockableDefs.Add(Unlockables.Values.ToArray()); args.ReportProgress(1); yield break;
    }
    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args){ContentPack.Copy(pack,args.output);args.ReportProgress(1);yield break;}
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args){args.ReportProgress(1);yield break;}
    private void Achievements(List<string> identifiers,Dictionary<string,RoR2.AchievementDef> map,List<RoR2.AchievementDef> defs)
    {
      // Definitions are resolved here so the achievement names and icons below can read them.
      ResolveRoster();
      foreach(API.SurvivorIdentity s in API.BeyondMasteryAPI.Survivors) foreach(Core.Challenge c in Core.Catalogue.Challenges)
      { string id=Core.Catalogue.Achievement(s.Key,c.Key); if(map.ContainsKey(id))throw new InvalidOperationException("Duplicate achievement "+id);
        // Falls back to the survivor key when there is no definition. The challenge number is its
        // one-based position in the catalogue, so the first challenge reads "Challenge 1".
        R2API.LanguageAPI.Add(id+".name","Beyond Mastery: "+(s.Definition?Language.GetString(s.Definition.displayNameToken):s.Key)+" / Challenge "+(Array.IndexOf(Core.Catalogue.Challenges,c)+1));
        R2API.LanguageAPI.Add(id+".description","Complete this survivor's major encounter objective on Monsoon or official Eclipse. Open Beyond Mastery for spoiler-controlled requirements and guidance.");
        var d=new RoR2.AchievementDef{identifier=id,unlockableRewardIdentifier=Core.Catalogue.Entitlement(s.Key,c.Key),nameToken=id+".name",descriptionToken=id+".description",type=typeof(NativeAchievement),childAchievementIdentifiers=Array.Empty<string>()};
        // An icon is set only when a body prefab has a CharacterBody whose portrait is a
        // Texture2D. The sprite spans the whole texture and is pivoted at its centre.
        if(s.Definition&&s.Definition.bodyPrefab){CharacterBody body=s.Definition.bodyPrefab.GetComponent<CharacterBody>();
          if(body&&body.portraitIcon is Texture2D t)d.SetAchievedIcon(Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,.5f)));}
        identifiers.Add(id);map.Add(id,d);defs.Add(d);
      }
    }
    internal static void ResolveRoster()
    {
      Assembly game=typeof(Run).Assembly;
      foreach(var s in API.BeyondMasteryAPI.Survivors)
      {
        // A native field path takes precedence. Otherwise an unset definition is filled from the
        // first catalogue survivor whose body prefab name is among the aliases.
        if(s.NativeField!=null){string[] p=s.NativeField.Split(new[]{"::"},StringSplitOptions.None);s.Definition=(SurvivorDef)game.GetType(p[0]).GetField(p[1]).GetValue(null);}
        else if(!s.Definition)s.Definition=SurvivorCatalog.allSurvivorDefs.FirstOrDefault(d=>d.bodyPrefab&&s.BodyAliases.Contains(d.bodyPrefab.name));
      }
    }
    /// <summary>
    /// Detaches both handlers attached in the constructor.
    /// </summary>
    public void Dispose(){ContentManager.collectContentPackProviders-=Collect;RoR2BepInExPack.VanillaFixes.SaferAchievementManager.OnCollectAchievementDefs-=Achievements;}
  }
}
