/*
 * Adds a Beyond Mastery entry to the logbook and a bm_matrix console command that open a
 * dialog-based progress matrix. The matrix shows survivors against the ten catalogue challenges,
 * with paging, filters and an official/modded switch. Cells open requirement details, cosmetic
 * availability, a spoiler-level guide drawn from an embedded route file, or a read-only eclipse
 * view. Choosing Track in the details turns on an in-run objective: Objectives computes a
 * per-master string that MasteryObjective displays. Every created object and all static state are
 * released by Uninstall.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BeyondMastery.API;
using BeyondMastery.Core;
using BeyondMastery.Game;
using BeyondMastery.Persistence;
using R2API;
using RoR2;
using RoR2.UI;
using RoR2.UI.LogBook;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace BeyondMastery.UI;

/// <summary>Native Beyond Mastery view.</summary>
internal static class NativeUI
{
    /// <summary>
    /// Collects the logbook entry and every dialog root this class creates so Uninstall can destroy
    /// them. Destroyed entries remain until then and are skipped by the null check.
    /// </summary>
    private static readonly List<GameObject> owned = new();
    /// <summary>
    /// Per-user Track toggle; a user with no entry counts as off.
    /// </summary>
    private static readonly Dictionary<LocalUser, bool> tracking = new();
    /// <summary>
    /// Latest tracker text per master, written by Objectives and read by MasteryObjective.
    /// </summary>
    private static readonly Dictionary<CharacterMaster, string> trackerStrings = new();

    /// <summary>
    /// A null or destroyed master, or one never computed, yields an empty string.
    /// </summary>
    internal static string TrackerFor(CharacterMaster master) => master && trackerStrings.TryGetValue(master, out var text) ? text : "";

    private static GuideDefinition guide;

    /// <summary>
    /// Decodes the embedded route guide before hooking, so ShowHelp and Objectives always find
    /// guide loaded.
    /// </summary>
    public static void Install()
    {
        using Stream stream = typeof(NativeUI).Assembly.GetManifestResourceStream("BeyondMastery.route.v1.json");
        using MemoryStream memory = new(); stream.CopyTo(memory);
        guide = Codec.Decode<GuideDefinition>(memory.ToArray());
        On.RoR2.UI.LogBook.LogBookController.BuildCategoriesButtons += Buttons;
        ObjectivePanelController.collectObjectiveSources += Objectives;
    }

    public static void Uninstall()
    {
        On.RoR2.UI.LogBook.LogBookController.BuildCategoriesButtons -= Buttons;
        ObjectivePanelController.collectObjectiveSources -= Objectives;
        foreach (GameObject g in owned) if (g) UnityEngine.Object.Destroy(g);
        // Resets every static cache, including the observed route data, so a reinstall starts
        // clean.
        owned.Clear(); tracking.Clear(); trackerStrings.Clear(); ObservedRouteSource.Clear();
    }

    private static void Buttons(On.RoR2.UI.LogBook.LogBookController.orig_BuildCategoriesButtons orig, LogBookController self)
    {
        orig(self);
        // BuildCategoriesButtons can run more than once per logbook, so the name lookup keeps a
        // second entry from being added.
        if (self.categoryContainer.Find("BeyondMasteryEntry")) return;
        // Cloning the logbook's own category prefab gives the entry the native look.
        GameObject entry = UnityEngine.Object.Instantiate(self.categoryButtonPrefab, self.categoryContainer);
        entry.name = "BeyondMasteryEntry"; owned.Add(entry);
        LanguageTextMeshController labels = entry.GetComponentInChildren<LanguageTextMeshController>();
        if (labels)
        {
            // The prefab's language controller would otherwise keep writing the cloned category's
            // text, so it gets a registered token of its own.
            LanguageAPI.Add("BM_MENU", "Beyond Mastery");
            labels.token = "BM_MENU";
        }
        MPButton button = entry.GetComponent<MPButton>();
        // A fresh event discards the listeners cloned from the prefab, so clicking doesn't also
        // run the original category's action.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() => Open(LocalUserManager.GetFirstLocalUser()));
    }

    [ConCommand(commandName = "bm_matrix", helpText = "Open the native Beyond Mastery matrix.")]
    private static void Command(ConCommandArgs args) => Open(args.GetSenderLocalUser());

    private static SimpleDialogBox Dialog(LocalUser user, string title, string body)
    {
        SimpleDialogBox d = SimpleDialogBox.Create(user.eventSystem);
        d.headerToken = new SimpleDialogBox.TokenParamsPair { token = title };
        d.descriptionToken = new SimpleDialogBox.TokenParamsPair { token = body };
        owned.Add(d.rootObject); return d;
    }

    /// <summary>
    /// A missing ledger, a missing setting or a non-numeric value all read as 0, meaning
    /// requirement only. Help stores 0, 1 or 2.
    /// </summary>
    private static int Disclosure(LocalUser user) => Game.Plugin.Instance.GetLedger(user)?.State.Settings.TryGetValue("disclosure", out var v) == true && int.TryParse(v, out var n) ? n : 0;

    private static void SetDisclosure(LocalUser u, int value)
    {
        // A failed save is logged and swallowed, so the guide still opens.
        try { var l = Game.Plugin.Instance.GetLedger(u); l?.SetSetting("disclosure", value.ToString()); }
        catch (Exception e) { Game.Plugin.Instance.Warn("Guide preference not saved: " + e.Message); }
    }

    /// <summary>
    /// At disclosure 0, headers are anonymised, so index 2 becomes "Challenge 3".
    /// </summary>
    private static string Label(LocalUser u, Challenge c, int index) => Disclosure(u) > 0 ? c.Name : "Challenge " + (index + 1);

    /// <summary>
    /// The filter is 0 for all, 1 for fewer than ten grants, and 2 for exactly ten. A survivor
    /// appears if its definition is visible or the user holds a grant for it, so hidden survivors
    /// with progress still show.
    /// </summary>
    internal static void Open(LocalUser user, int page = 0, int filter = 0, bool modded = false)
    {
        if (user == null) return;
        Ledger ledger = Game.Plugin.Instance.GetLedger(user);
        Grant[] grants = ledger?.State.Grants.Values.ToArray() ?? Array.Empty<Grant>();
        SurvivorIdentity[] survivors = BeyondMasteryAPI.Survivors
            .Where(s => s.Official != modded && ((s.Definition && !s.Definition.hidden) || grants.Any(g => g.Survivor == s.Key)))
            .Where(s => filter == 0 || (filter == 1 && grants.Count(g => g.Survivor == s.Key) < 10) || (filter == 2 && grants.Count(g => g.Survivor == s.Key) == 10))
            .ToArray();
        // Four rows fit on a page. With 9 survivors the last page is (9-1)/4 = 2, so a request for
        // page 5 becomes 2 and a request for -1 becomes 0. With no survivors the page is always 0.
        page = Math.Max(0, Math.Min(page, Math.Max(0, (survivors.Length - 1) / 4)));
        SimpleDialogBox d = Dialog(user, "Beyond Mastery", $"{grants.Length} earned achievements · {survivors.Length} survivor rows in this view\nSolus Heart: Collective Accept / Collective Reject.\nSelect a cell for requirements, cosmetic availability and ? help.\n{Game.Plugin.Instance.Status}");
        if (d.descriptionLabel.transform.parent is RectTransform content) content.sizeDelta = new Vector2(1120, 700);
        GameObject root = new("BeyondMasteryMatrix", typeof(RectTransform), typeof(GridLayoutGroup));
        root.transform.SetParent(d.descriptionLabel.transform.parent, false);
        RectTransform rect = (RectTransform)root.transform;
        // The grid is inset 20 px at the sides, 130 px at the bottom and 150 px at the top,
        // leaving room for the description text and the buttons.
        rect.anchorMin = new Vector2(0, 0); rect.anchorMax = new Vector2(1, 1); rect.offsetMin = new Vector2(20, 130); rect.offsetMax = new Vector2(-20, -150);
        GridLayoutGroup grid = root.GetComponent<GridLayoutGroup>();
        // Eleven columns hold the name plus ten challenges. Eleven 94 px cells and ten 3 px gaps
        // take 1064 px, inside the 1080 px left after the insets.
        grid.cellSize = new Vector2(94, 64); grid.spacing = new Vector2(3, 5); grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount; grid.constraintCount = 11;
        Cell(d, root.transform, "Survivor", null);
        // The header takes exactly ten catalogue entries while each row takes one cell per
        // catalogue challenge, so the columns line up only while the catalogue holds ten.
        for (int i = 0; i < 10; i++) { Challenge c = Catalogue.Challenges[i]; Cell(d, root.transform, Label(user, c, i), () => Help(user, c)); }
        foreach (SurvivorIdentity s in survivors.Skip(page * 4).Take(4))
        {
            string name = s.Definition ? Language.GetString(s.Definition.displayNameToken) : s.Key;
            Cell(d, root.transform, name + "\n" + grants.Count(g => g.Survivor == s.Key) + "/10", null);
            foreach (Challenge c in Catalogue.Challenges)
            {
                // If several grants match, only the first one is shown.
                Grant earned = grants.FirstOrDefault(g => g.Survivor == s.Key && g.Challenge == c.Key);
                bool installed = BeyondMasteryAPI.Providers.Any(p => p.EntitlementId == Catalogue.Entitlement(s.Key, c.Key));
                // An empty cell means not earned, "[X]" means earned with a skin provider present,
                // and "[X]\nNo skin" means earned without one.
                Cell(d, root.transform, earned == null ? "[ ]" : installed ? "[X]" : "[X]\nNo skin", () => Details(user, s, c, earned));
            }
        }
        // Each navigation button destroys this dialog and reopens it. Because Open clamps the
        // page, Previous on page 0 simply reopens page 0.
        d.AddActionButton(() => { UnityEngine.Object.Destroy(d.rootObject); Open(user, page - 1, filter, modded); }, "Previous", false);
        d.AddActionButton(() => { UnityEngine.Object.Destroy(d.rootObject); Open(user, page + 1, filter, modded); }, "Next", false);
        // The label names the current filter, and each click cycles All → Incomplete → Complete →
        // All with the page reset to 0.
        d.AddActionButton(() => { UnityEngine.Object.Destroy(d.rootObject); Open(user, 0, (filter + 1) % 3, modded); }, new[] { "All", "Incomplete", "Complete" }[filter], false);
        d.AddActionButton(() => { UnityEngine.Object.Destroy(d.rootObject); Open(user, 0, filter, !modded); }, modded ? "Modded" : "Official", false);
        // Eclipse and ? open on top of the matrix without closing it.
        d.AddActionButton(() => Eclipse(user), "Eclipse", false);
        d.AddActionButton(() => Help(user, Catalogue.Find("all_major_bosses")), "?", false);
        d.AddCancelButton("Close");
    }

    private static void Cell(SimpleDialogBox d, Transform parent, string title, UnityAction action)
    {
        GameObject b = UnityEngine.Object.Instantiate(d.buttonPrefab, parent);
        MPButton button = b.GetComponent<MPButton>(); button.onClick = new Button.ButtonClickedEvent();
        // Cells without an action serve as non-clickable labels.
        if (action != null) button.onClick.AddListener(action); else button.interactable = false;
        // The cloned language controllers would replace the literal text with a token lookup, so
        // they are removed.
        foreach (LanguageTextMeshController label in b.GetComponentsInChildren<LanguageTextMeshController>()) UnityEngine.Object.Destroy(label);
        // The var pattern always matches, so Unity's object truth check is what skips buttons
        // without a text child.
        if (b.GetComponentInChildren<TextMeshProUGUI>() is var text && text) { text.text = title; text.fontSize = 15; text.enableWordWrapping = true; }
    }

    private static void Eclipse(LocalUser user)
    {
        // Level i is marked when i ≤ the completed eclipse level, so a completed level of 3 shows
        // E1–E3 as [X] and E4–E8 as [ ].
        IEnumerable<string> rows = BeyondMasteryAPI.Survivors.Where(s => s.Definition && !s.Definition.hidden).Select(s => Language.GetString(s.Definition.displayNameToken) + ": " + string.Join(" ", Enumerable.Range(1, 8).Select(i => "E" + i + (i <= EclipseRun.GetLocalUserSurvivorCompletedEclipseLevel(user, s.Definition) ? " [X]" : " [ ]"))));
        Dialog(user, "Eclipse · native progress", string.Join("\n", rows) + "\nRead-only native completion view. Eclipse Skins playtests stay unlocked. No duplicate grants, dates, or run evidence are imported.").AddCancelButton("Close");
    }

    private static void Details(LocalUser user, SurvivorIdentity s, Challenge c, Grant g)
    {
        // An earned challenge always reveals its real requirement, whatever the disclosure
        // setting.
        bool reveal = Disclosure(user) > 0 || g != null;
        bool installed = BeyondMasteryAPI.Providers.Any(p => p.EntitlementId == Catalogue.Entitlement(s.Key, c.Key));
        string body = (reveal ? c.Requirement : "A major encounter challenge. Use ? to choose how much to reveal.") + "\nMinimum: Monsoon or official Eclipse. Credit stays with your selected survivor.\n" + (g == null ? "Incomplete." : "Achievement complete. Cosmetic entitlement earned; " + (installed ? "skin provider installed." : "skin pack not installed.") + "\nProvenance: " + g.Provenance + " · " + g.Utc);
        if (c.Key == "all_major_bosses") body += "\nRequires all eight in the same loaded timeline and a victorious ending.";
        var d = Dialog(user, reveal ? c.Name : "Beyond Mastery requirement", body);
        d.AddActionButton(() => SkinPreferences.RestorePreference(user, s), "Restore preferred skin", false);
        d.AddActionButton(() => Help(user, c), "? Open guide", false);
        // A missing entry or false becomes true, and true becomes false.
        d.AddActionButton(() => tracking[user] = !tracking.TryGetValue(user, out bool current) || !current, "Track / Untrack", false);
        d.AddCancelButton("Close");
    }

    private static void Help(LocalUser user, Challenge c)
    {
        // Each choice is saved before the guide is shown, so later headers and details follow it.
        SimpleDialogBox d = Dialog(user, "Guide disclosure", "Choose how much to reveal. Hints and the full route reveal secret encounters, locations and endings. Your choice is saved for this profile.");
        d.AddActionButton(() => { SetDisclosure(user, 0); ShowHelp(user, c, 0); }, "Requirement only");
        d.AddActionButton(() => { SetDisclosure(user, 1); ShowHelp(user, c, 1); }, "Reveal hints");
        d.AddActionButton(() => { SetDisclosure(user, 2); ShowHelp(user, c, 2); }, "Reveal full route");
        d.AddCancelButton("Cancel");
    }

    private static void ShowHelp(LocalUser u, Challenge c, int level, int page = 0)
    {
        // The all-bosses challenge uses every route edge; any other challenge uses only its own.
        var edges = guide.Edges.Where(e => c.Key == "all_major_bosses" || e.Challenge == c.Key).ToArray();
        // Level 0 shows fixed generic text, level 1 shows the current edge's hint, and level 2
        // shows its details, prerequisites and cost. With no edges, a fixed fallback line is
        // shown.
        string body = level == 0 ? "Complete the indicated major encounter on Monsoon or official Eclipse. The Final Reckoning requires eight complete encounters on one survivor, in one run, then victory." : c.Requirement + "\n" + (edges.Length == 0 ? "Resolve the legitimate branch; Acceptance is separate from Rejection." : level == 1 ? edges[page].Hint : edges[page].Details + "\n\nPrerequisites: " + string.Join(", ", edges[page].Prerequisites) + "\nCosts: " + edges[page].CostSource);
        SimpleDialogBox d = Dialog(u, "Beyond Mastery guide" + (edges.Length > 1 ? $" · {page + 1}/{edges.Length}" : ""), body);
        // Paging wraps around, so with three edges page 2 goes to 0. Level 0 gets no paging
        // because its text ignores the edge.
        if (edges.Length > 1 && level > 0) d.AddActionButton(() => { UnityEngine.Object.Destroy(d.rootObject); ShowHelp(u, c, level, (page + 1) % edges.Length); }, "Next leg", false);
        d.AddCancelButton("Close");
    }

    private static void Objectives(CharacterMaster master, List<ObjectivePanelController.ObjectiveSourceDescriptor> list)
    {
        // Only a local user's own master is matched, so other players' masters get no tracker.
        LocalUser user = LocalUserManager.readOnlyLocalUsersList.FirstOrDefault(u => u.cachedMaster == master);
        if (user == null || !tracking.TryGetValue(user, out bool on) || !on) return;
        Game.Plugin plugin = Game.Plugin.Instance;
        Ledger ledger = plugin.GetLedger(user);
        ObservedRoute observed = ObservedRouteSource.Read(user);
        GuideAdvice advice = GuideEngine.Evaluate(plugin.ViewRun(user), ledger?.State.Profile, observed, guide, Disclosure(user));
        // The text is stored before the descriptor is added, so the tracker the panel creates can
        // read it immediately.
        trackerStrings[master] = $"Final Reckoning: {advice.Count}/8\n{advice.Next}" + (string.IsNullOrEmpty(advice.Prerequisite) ? "" : "\n" + advice.Prerequisite);
        // The objective type tells the panel to instantiate MasteryObjective for this master.
        list.Add(new ObjectivePanelController.ObjectiveSourceDescriptor { source = plugin, master = master, objectiveType = typeof(MasteryObjective) });
    }

    internal static void Bounds(RectTransform rect) => BeyondMasteryAPI.ReportNativeObjectiveBounds(rect);
}

public sealed class MasteryObjective : ObjectivePanelController.ObjectiveTracker
{
    private string rendered;

    /// <summary>
    /// Keeps the generated text so IsDirty can compare against it.
    /// </summary>
    protected override string GenerateString() => rendered = NativeUI.TrackerFor(sourceDescriptor.master);
    /// <summary>
    /// The strip is regenerated only when Objectives has stored a different string for this master.
    /// </summary>
    protected override bool IsDirty() => rendered != NativeUI.TrackerFor(sourceDescriptor.master);
    /// <summary>
    /// After the base class sets the strip, its rect is reported through NativeUI.Bounds.
    /// </summary>
    protected override void OnStripSet() { base.OnStripSet(); NativeUI.Bounds(stripObject.transform as RectTransform); }
}
