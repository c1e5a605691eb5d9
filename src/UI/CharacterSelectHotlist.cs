/*
 * Adds a boss checklist panel to the character select screen. Install hooks the controller's
 * OnEnable so each controller gets exactly one of these components. The component reads the
 * controller's private local user and selected survivor by reflection, builds the panel on first
 * need, and refreshes it four times a second from BossHotlist.Render. A missing piece hides the
 * panel, an exception destroys it and pauses refreshes for ten seconds, and Uninstall unhooks and
 * destroys every instance.
 */
using System;
using BeyondMastery.API;
using BeyondMastery.Core;
using BeyondMastery.Persistence;
using RoR2;
using RoR2.UI;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BeyondMastery.UI;

/// <summary>Boss hotlist panel shown on character select for the current local user and survivor.</summary>
internal sealed class CharacterSelectHotlist : MonoBehaviour
{
    internal static void Install() => On.RoR2.UI.CharacterSelectController.OnEnable += Enable;

    internal static void Uninstall()
    {
        On.RoR2.UI.CharacterSelectController.OnEnable -= Enable;
        // FindObjectsOfTypeAll also returns components on inactive objects, so hotlists on
        // disabled controllers are removed too, and each one's OnDestroy removes its panel.
        foreach (CharacterSelectHotlist hotlist in Resources.FindObjectsOfTypeAll<CharacterSelectHotlist>()) Destroy(hotlist);
    }

    private static void Enable(On.RoR2.UI.CharacterSelectController.orig_OnEnable orig, CharacterSelectController self)
    {
        orig(self);
        // OnEnable runs again whenever the screen is re-entered, so the GetComponent check keeps
        // the component from being added twice.
        if (!self.GetComponent<CharacterSelectHotlist>()) self.gameObject.AddComponent<CharacterSelectHotlist>();
    }

    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// The fields are looked up by name, public or not. If either is absent, GetField yields null,
    /// the `?.` in LateUpdate yields null, and the panel just stays hidden.
    /// </summary>
    private static readonly FieldInfo User = typeof(CharacterSelectController).GetField("localUser", Fields);
    private static readonly FieldInfo Survivor = typeof(CharacterSelectController).GetField("currentSurvivorDef", Fields);
    private CharacterSelectController controller;
    private GameObject panel;
    private TextMeshProUGUI label;
    private float nextRefresh;

    private void Awake() => controller = GetComponent<CharacterSelectController>();

    private void CreatePanel()
    {
        Canvas canvas = controller.survivorName.GetComponentInParent<Canvas>(true).rootCanvas;
        panel = new GameObject("BeyondMasteryBossHotlist", typeof(RectTransform), typeof(Image));
        RectTransform rect = (RectTransform)panel.transform;
        RectTransform ownerRect = controller.transform as RectTransform;
        // The controller is used as parent only when it sits under the root canvas and already has
        // a laid-out width. Otherwise the root canvas is used, so the anchors below resolve
        // against a non-zero rect.
        rect.SetParent(ownerRect && ownerRect.IsChildOf(canvas.transform) && ownerRect.rect.width > 0 ? ownerRect : canvas.transform, false);
        // Top center.
        rect.anchorMin = new Vector2(0.38f, 0.64f);
        rect.anchorMax = new Vector2(0.62f, 0.97f);
        // Zero offsets make the panel fill its anchor box exactly, which is 24% of the parent's
        // width and 33% of its height.
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        Image background = panel.GetComponent<Image>();
        background.color = new Color(0.055f, 0.075f, 0.085f, 0.93f);
        // With raycasts off, the panel never swallows clicks meant for the character select UI
        // underneath.
        background.raycastTarget = false;
        label = new GameObject("Checklist", typeof(RectTransform), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        label.rectTransform.SetParent(rect, false);
        label.rectTransform.anchorMin = Vector2.zero;
        label.rectTransform.anchorMax = Vector2.one;
        // This gives 12 px of horizontal and 8 px of vertical padding inside the panel.
        label.rectTransform.offsetMin = new Vector2(12, 8);
        label.rectTransform.offsetMax = new Vector2(-12, -8);
        label.font = controller.survivorName.font;
        label.alignment = TextAlignmentOptions.TopLeft;
        // Auto sizing shrinks long checklists anywhere from 21 down to 8 points so they fit the
        // fixed box.
        label.enableAutoSizing = true;
        label.fontSizeMin = 8; label.fontSizeMax = 21; label.richText = true;
        label.raycastTarget = false;
    }

    private void LateUpdate()
    {
        // Unscaled time keeps the 0.25 s throttle working even while time scale is zero.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + .25f;
        // On any exception the catch destroys the panel and pushes the next attempt ten seconds
        // out. The following pass then rebuilds the panel through CreatePanel.
        try
        {
            Game.Plugin plugin = Game.Plugin.Instance;
            LocalUser user = User?.GetValue(controller) as LocalUser;
            SurvivorDef survivor = Survivor?.GetValue(controller) as SurvivorDef;
            // A missing plugin, disabled option, inactive controller, or unknown user or survivor
            // only deactivates the panel, so it comes back once the conditions hold again.
            if (!plugin || !plugin.ShowBossHotlist || !controller.isActiveAndEnabled || !controller.survivorName || user == null || !survivor) { if (panel) panel.SetActive(false); return; }
            if (!panel) CreatePanel();
            SurvivorIdentity identity = BeyondMasteryAPI.Resolve(survivor);
            // The ledger is fetched only for registered survivors. When it is null, Render
            // receives null grants and false as its third argument.
            Ledger ledger = identity == null ? null : plugin.GetLedger(user);
            string display = Language.GetString(survivor.displayNameToken);
            string boss = identity == null ? "No challenges registered for this survivor." : BossHotlist.Render(identity.Key, ledger?.State.Grants.Values, ledger != null, !plugin.HideBossNames, plugin.UnavailableChallenges);
            string text = "<b>" + display + "  /  BOSS HOTLIST</b>\n" + boss + "\n<size=85%>" + plugin.TrackingSummary + "</size>";
            // Assigning only on change avoids re-marking the text for layout on every refresh.
            if (label.text != text) label.text = text;
            if (!panel.activeSelf) panel.SetActive(true);
        }
        catch (Exception e) { if (panel) Destroy(panel); panel = null; Game.Plugin.Instance?.Warn("Character-select hotlist unavailable: " + e.Message); nextRefresh = Time.unscaledTime + 10f; }
    }

    private void OnDisable() { if (panel) panel.SetActive(false); }
    /// <summary>
    /// The panel may be parented to the root canvas rather than this object, so it has to be
    /// destroyed explicitly.
    /// </summary>
    private void OnDestroy() { if (panel) Destroy(panel); }
}
