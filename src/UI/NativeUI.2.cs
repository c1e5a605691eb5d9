using BeyondMastery.API;
using BeyondMastery.Core;
using BeyondMastery.Game;
using BeyondMastery.Persistence;
using R2API;
using RoR2;
using RoR2.UI;
using RoR2.UI.LogBook;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BeyondMastery.UI {
    internal static class NativeUI {
        static readonly List<GameObject> owned = new List<GameObject>();
        static readonly Dictionary<LocalUser, bool> tracking = new Dictionary<LocalUser, bool>();
        static readonly Dictionary<CharacterMaster, string> trackerStrings = new Dictionary<CharacterMaster, string>();
        static GuideDefinition guide;
        internal static string TrackerFor(CharacterMaster master)
        { string text; return master && trackerStrings.TryGetValue(master, out text) ? text : ""; }
        public static void Install() {
            using (var stream = typeof(NativeUI).Assembly.GetManifestResourceStream("BeyondMastery.route.v1.json"))
            using (var copy = new System.IO.MemoryStream()) { stream.CopyTo(copy); guide = Codec.Decode<GuideDefinition>(copy.ToArray()); }
            On.RoR2.UI.LogBook.LogBookController.BuildCategoriesButtons += Buttons;
            ObjectivePanelController.collectObjectiveSources += Objectives;
        }
        public static void Uninstall() {
            On.RoR2.UI.LogBook.LogBookController.BuildCategoriesButtons -= Buttons;
            ObjectivePanelController.collectObjectiveSources -= Objectives;
            foreach (var value in owned) if (value) UnityEngine.Object.Destroy(value);
            owned.Clear(); tracking.Clear(); trackerStrings.Clear(); ObservedRouteSource.Clear();
        }
        private static void Buttons(On.RoR2.UI.LogBook.LogBookController.orig_BuildCategoriesButtons orig, LogBookController self) {
            orig(self);
            // Build may run more than once per logbook; the named child stops a second entry
            // button being added.
            if (self.categoryContainer.Find("BeyondMasteryEntry")) return;
            var button = UnityEngine.Object.Instantiate(self.categoryButtonPrefab, self.categoryContainer);
            button.name = "BeyondMasteryEntry"; owned.Add(button);
            var language = button.GetComponentInChildren<LanguageTextMeshController>();
            if (language) { LanguageAPI.Add("BM_MENU", "Beyond Mastery"); language.token = "BM_MENU"; }
            var click = button.GetComponent<MPButton>();
            // The prefab's click event is replaced so the cloned button does not keep the stock
            // category handler.
            click.onClick = new Button.ButtonClickedEvent();
            click.onClick.AddListener(() => Open(LocalUserManager.GetFirstLocalUser()));
        }
        [ConCommand(commandName="bm_matrix",flags=ConVarFlags.None,helpText="Open the native Beyond Mastery matrix.")]
        static void Command(ConCommandArgs args) { Open(args.GetSenderLocalUser()); }
        static SimpleDialogBox Dialog(LocalUser user,string title,string body) {
            var box = SimpleDialogBox.Create(user.eventSystem);
            box.headerToken = new SimpleDialogBox.TokenParamsPair { token = title };
            box.descriptionToken = new SimpleDialogBox.TokenParamsPair { token = body };
            owned.Add(box.rootObject);
            return box;
        }
        /// <summary>
        /// A missing ledger, missing setting or unparsable value all read as level 0, the least
        /// revealing.
        /// </summary>
        static int Disclosure(LocalUser user) { var ledger = Plugin.Instance.GetLedger(user); int value; return ledger != null && ledger.State.Settings.TryGetValue("disclosure", out var text) && int.TryParse(text, out value) ? value : 0; }
        /// <summary>
        /// Saving failures are only logged, so the dialog flow continues even when the preference
        /// is lost.
        /// </summary>
        static void SetDisclosure(LocalUser u, int value) { try { Plugin.Instance.GetLedger(u)?.SetSetting("disclosure", value.ToString()); } catch (Exception ex) { Plugin.Instance.Warn("Guide preference not saved: " + ex.Message); } }
        /// <summary>
        /// At level 0 the column header hides the challenge name and shows only its position, e.g.
        /// index 2 becomes "Challenge 3".
        /// </summary>
        static string Label(LocalUser u, Challenge c, int index) { return Disclosure(u) <= 0 ? "Challenge " + (index + 1) : c.Name; }
        /// <summary>
        /// Filter 0 shows all rows, 1 rows with fewer than ten grants, 2 rows with exactly ten;
        /// modded chooses non-official survivors.
        /// </summary>
        internal static void Open(LocalUser user,int page=0,int filter=0,bool modded=false) {
            if (user == null) return;
            // Without a ledger the grant list is empty, so every cell shows as not earned.
            var ledger = Plugin.Instance.GetLedger(user); var grants = (ledger != null ? ledger.State.Grants.Values.ToArray() : null) ?? Array.Empty<Grant>();
            var survivors = BeyondMasteryAPI.Survivors
                .Where(s => s.Official != modded && ((s.Definition && !s.Definition.hidden) ||
                    grants.Any(g => g.Survivor == s.Key)))
                .Where(s => filter == 0 || (filter == 1 && grants.Count(g => g.Survivor == s.Key) < 10) ||
                    (filter == 2 && grants.Count(g => g.Survivor == s.Key) == 10)).ToArray();
            // Page is clamped to the last page of four rows; seven survivors give pages 0 and 1,
            // and an empty list gives page 0.
            page = Math.Max(0, Math.Min(page, Math.Max(0, (survivors.Length - 1) / 4)));
            var root = Dialog(user,"Beyond Mastery",
                $"{grants.Length} earned achievements · {survivors.Length} survivor rows in this view\n" +
                "Solus Heart: Collective Accept / Collective Reject.\n" +
                "Select a cell for requirements, cosmetic availability and ? help.\n" + Plugin.Instance.Status);
            var panel = root.descriptionLabel.transform.parent as RectTransform;
            if (panel) panel.sizeDelta = new Vector2(1120, 700);
            var matrix = new GameObject("BeyondMasteryMatrix", typeof(RectTransform), typeof(GridLayoutGroup));
            matrix.transform.SetParent(root.descriptionLabel.transform.parent,false);
            var rect = (RectTransform)matrix.transform; rect.anchorMin=new Vector2(0,0);rect.anchorMax=new Vector2(1,1);rect.offsetMin=new Vector2(20,130);rect.offsetMax=new Vector2(-20,-150);
            // Eleven columns: one survivor label column plus the ten challenges.
            var grid = matrix.GetComponent<GridLayoutGroup>(); grid.cellSize=new Vector2(94,64);grid.spacing=new Vector2(3,5);grid.constraint=GridLayoutGroup.Constraint.FixedColumnCount;grid.constraintCount=11;
            Cell(root,matrix.transform,"Survivor",null);
            // Assumes the catalogue holds at least ten challenges; the header row uses only the
            // first ten.
            for(int column=0;column<10;column++){ var challenge=Catalogue.Challenges[column]; Cell(root,matrix.transform,Label(user,challenge,column),()=>Help(user,challenge)); }
            foreach(var survivor in survivors.Skip(page*4).Take(4)) {
                var name=survivor.Definition ? Language.GetString(survivor.Definition.displayNameToken):survivor.Key;
                Cell(root,matrix.transform,$"{name}\n{grants.Count(g => g.Survivor == survivor.Key)}/10",null);
                foreach(var challenge in Catalogue.Challenges) {
                    var earned=grants.FirstOrDefault(g=>g.Survivor==survivor.Key&&g.Challenge==challenge.Key);
                    bool installed=BeyondMasteryAPI.Providers.Any(p=>p.EntitlementId==Catalogue.Entitlement(survivor.Key,challenge.Key));
                    // "No skin" marks an earned grant whose entitlement has no installed provider.
                    Cell(root,matrix.transform,earned==null?"[ ]":installed?"[X]":"[X]\nNo skin",()=>Details(user,survivor,challenge,earned));
                }
            }
            // Each navigation button destroys the current dialog and reopens a new one; Open
            // clamps the page, so Previous on page 0 stays on page 0.
            root.AddActionButton(()=>{UnityEngine.Object.Destroy(root.rootObject);Open(user,page-1,filter,modded);},"Previous",false);
            root.AddActionButton(()=>{UnityEngine.Object.Destroy(root.rootObject);Open(user,page+1,filter,modded);},"Next",false);
            // The label shows the current filter while a click moves to the next one, wrapping
            // after Complete.
            root.AddActionButton(()=>{UnityEngine.Object.Destroy(root.rootObject);Open(user,0,(filter+1)%3,modded);},new[]{"All","Incomplete","Complete"}[filter],false);
            root.AddActionButton(()=>{UnityEngine.Object.Destroy(root.rootObject);Open(user,0,filter,!modded);},modded?"Modded":"Official",false);
            root.AddActionButton(()=>Eclipse(user),"Eclipse",false);
            root.AddActionButton(()=>Help(user,Catalogue.Find("all_major_bosses")),"?",false);
            root.AddCancelButton("Close");
        }
        static void Cell(SimpleDialogBox d,Transform parent,string title,Action action) {
            var cell = UnityEngine.Object.Instantiate(d.buttonPrefab, parent); var button=cell.GetComponent<MPButton>();
            button.onClick=new Button.ButtonClickedEvent();
            if(action!=null)button.onClick.AddListener(()=>action());else button.interactable=false;
            // Localization controllers are removed so they cannot overwrite the literal title set
            // below.
            foreach(var bad in cell.GetComponentsInChildren<LanguageTextMeshController>()) UnityEngine.Object.Destroy(bad);
            var text=cell.GetComponentInChildren<TextMeshProUGUI>(); if(text){text.text=title;text.fontSize=15;text.enableWordWrapping=true;}
        }
        static void Eclipse(LocalUser user) {
            var rows=BeyondMasteryAPI.Survivors.Where(s=>s.Definition&&!s.Definition.hidden).Select(s=>Language.GetString(s.Definition.displayNameToken)+": "+string.Join(" ",Enumerable.Range(1,8).Select(i=>$"E{i}"+(i<=EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user,s.Definition)?" [X]":" [ ]"))));
            var d=Dialog(user,"Eclipse · native progress",string.Join("\n",rows)+"\nRead-only native completion view. Eclipse Skins playtests stay unlocked. No duplicate grants, dates, or run evidence are imported.");
            d.AddCancelButton("Close");
        }
        static void Details(LocalUser user,SurvivorIdentity s,Challenge c,Grant g) {
            // An earned grant always reveals its requirement text, whatever the disclosure level.
            bool showHintText = Disclosure(user) > 0 || g != null;
            bool installed=BeyondMasteryAPI.Providers.Any(p=>p.EntitlementId==Catalogue.Entitlement(s.Key,c.Key));
            string text = showHintText ? c.Requirement : "A major encounter challenge. Use ? to choose how much to reveal.";
            // Provenance and time are read only when a grant exists, so g is not dereferenced when
            // it is null.
            text+="\nMinimum: Monsoon or official Eclipse. Credit stays with your selected survivor.\n"+(g==null?"Incomplete.":"Achievement complete. Cosmetic entitlement earned; "+(installed?"skin provider installed.":"skin pack not installed.")+"\nProvenance: "+g.Provenance+" · "+g.Utc);
            if(c.Key=="all_major_bosses") text+="\nRequires all eight in the same loaded timeline and a victorious ending.";
            var d=Dialog(user,showHintText?c.Name:"Beyond Mastery requirement",text);
            d.AddActionButton(()=>SkinPreferences.RestorePreference(user,s),"Restore preferred skin",false);
            d.AddActionButton(()=>Help(user,c),"? Open guide",false);
            // Toggles tracking for this user; a user never tracked before becomes tracked.
            d.AddActionButton(()=>tracking[user]=!(tracking.TryGetValue(user,out bool tracked)&&tracked),"Track / Untrack",false);
            d.AddCancelButton("Close");
        }
        static void Help(LocalUser user,Challenge c) {
            var first=Dialog(user,"Guide disclosure","Choose how much to reveal. Hints and the full route reveal secret encounters, locations and endings. Your choice is saved for this profile.");
            first.AddActionButton(()=>{SetDisclosure(user,0);ShowHelp(user,c,0);},"Requirement only",true);
            first.AddActionButton(()=>{SetDisclosure(user,1);ShowHelp(user,c,1);},"Reveal hints",true);
            first.AddActionButton(()=>{SetDisclosure(user,2);ShowHelp(user,c,2);},"Reveal full route",true);
            first.AddCancelButton("Cancel");
        }
        static void ShowHelp(LocalUser u,Challenge c,int level,int page=0) {
            // The combined boss challenge collects every guide edge; the others use only their own
            // edges.
            var edges=guide.Edges.Where(e=>c.Key=="all_major_bosses"||e.Challenge==c.Key).ToArray();
            // Level 1 shows the edge hint, level 2 its details, prerequisites and costs; page
            // indexes edges and is only nonzero when there are several.
            string text=level==0?"Complete the indicated major encounter on Monsoon or official Eclipse. The Final Reckoning requires eight complete encounters on one survivor, in one run, then victory.":c.Requirement+"\n"+(edges.Length==0?"Resolve the legitimate branch; Acceptance is separate from Rejection.":level==1?edges[page].Hint:edges[page].Details+"\n\nPrerequisites: "+string.Join(", ",edges[page].Prerequisites)+"\nCosts: "+edges[page].CostSource);
            var d=Dialog(u,"Beyond Mastery guide"+(edges.Length>1?$" · {page+1}/{edges.Length}":""),text);
            // Next leg wraps round, so from the last edge it returns to the first.
            if(edges.Length>1&&level>0)d.AddActionButton(()=>{UnityEngine.Object.Destroy(d.rootObject);ShowHelp(u,c,level,(page+1)%edges.Length);},"Next leg",false);
            d.AddCancelButton("Close");
        }
        static void Objectives(CharacterMaster master,List<ObjectivePanelController.ObjectiveSourceDescriptor> list){
            // Only masters owned by a local user who turned tracking on get a tracker line.
            var user=LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u=>u.cachedMaster==master);if(user==null||!tracking.TryGetValue(user,out bool track)||!track)return;
            var plugin=Plugin.Instance;var ledger=plugin.GetLedger(user);var route=ObservedRouteSource.Read(user);var suggestion=GuideEngine.Evaluate(plugin.ViewRun(user),ledger?.State.Profile,route,guide,Disclosure(user));
            // The cached string is what MasteryObjective reads; IsDirty compares against it to
            // decide when to redraw.
            trackerStrings[master] = $"Final Reckoning: {suggestion.Count}/8\n{suggestion.Next}" + (string.IsNullOrEmpty(suggestion.Prerequisite) ? "" : "\n" + suggestion.Prerequisite);
            list.Add(new ObjectivePanelController.ObjectiveSourceDescriptor{source=plugin,master=master,objectiveType=typeof(MasteryObjective)});
        }
        internal static void Bounds(RectTransform rect) { BeyondMasteryAPI.ReportNativeObjectiveBounds(rect); }
    }
    /// <summary>
    /// Objective strip whose text comes from the string NativeUI caches per master.
    /// </summary>
    public sealed class MasteryObjective : ObjectivePanelController.ObjectiveTracker {
        public override string GenerateString() { return NativeUI.TrackerFor(sourceDescriptor.master); }
        public override bool IsDirty() { return cachedString != NativeUI.TrackerFor(sourceDescriptor.master); }
        public override void OnStripSet(){base.OnStripSet();NativeUI.Bounds(stripObject.transform as RectTransform);}
    }
}
