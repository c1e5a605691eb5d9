// Stand-in for the UI the plug-in touches, written from its calls: UnityEvent, uGUI (Graphic, Image, Button,
// GridLayoutGroup, Canvas), TextMesh Pro text, and the game's dialog box, language labels, objective panel,
// logbook and character select with their generated hooks. StandIn.Screen reads the open UI as text and
// clicks its buttons for the stand-in game program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using RoR2;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public class UnityEvent
    {
        internal readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
    }
}

namespace UnityEngine
{
    public sealed class Canvas : Behaviour
    {
        // A root canvas spans the screen, so the rects under it resolve to real sizes.
        void Awake() { if (transform is RectTransform r && r.parent == null && r.rect.width == 0) r.sizeDelta = new Vector2(1920, 1080); }
        public Canvas rootCanvas { get { var top = this; for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<Canvas>(); if (c) top = c; } return top; } }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = new Color(1, 1, 1, 1); public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    /// <summary>
    /// Unity's Image holds a sprite and its type and fill settings; this stub carries none of them.
    /// </summary>
    public class Image : Graphic { }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        /// <summary>
        /// Unity's Instantiate does not copy listeners added at run time with AddListener into a
        /// clone, so a Unity clone starts with none of them; this stub's Awake copies them.
        /// </summary>
        public ButtonClickedEvent onClick = new ButtonClickedEvent(); public bool interactable = true;
        // A clone carries the template's listeners in an event of its own, not the template's event.
        void Awake() { var e = new ButtonClickedEvent(); if (onClick != null) e.listeners.AddRange(onClick.listeners); onClick = e; }
    }

    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize = new Vector2(100, 100), spacing;
        public Constraint constraint; public int constraintCount = 2;
        /// <summary>Columns the cells fall into: fixed, derived from a fixed row count, or as many as fit the width.</summary>
        internal int Columns(int cells)
        {
            if (constraint == Constraint.FixedColumnCount) return Math.Max(1, constraintCount);
            if (constraint == Constraint.FixedRowCount) return Math.Max(1, (cells + constraintCount - 1) / Math.Max(1, constraintCount));
            var width = transform is RectTransform r ? r.rect.width : 0;
            // Unity's grid also subtracts its horizontal padding from the width before dividing;
            // this stub has no padding field, so the whole width counts.
            return Math.Max(1, (int)((width + spacing.x) / (cellSize.x + spacing.x)));
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_Text : Graphic
    {
        public string text;
        public float fontSize = 36, fontSizeMin = 18, fontSizeMax = 72;
        public bool enableWordWrapping = true, enableAutoSizing, richText = true;
        public TMP_FontAsset font; public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
    }
    public class TextMeshProUGUI : TMP_Text { }
}

namespace RoR2.UI
{
    public class MPButton : Button { }

    /// <summary>Writes its token's text into the text on its own game object, when set and on every enable.</summary>
    public class LanguageTextMeshController : MonoBehaviour
    {
        string tokenValue;
        internal object[] formatArgs;
        public string token { get => tokenValue; set { tokenValue = value; Apply(); } }
        void OnEnable() => Apply();
        void Apply() { var label = GetComponent<TextMeshProUGUI>(); if (label && tokenValue != null) label.text = UIBuild.Format(tokenValue, formatArgs); }
    }

    /// <summary>Shared construction for the game's UI: canvases, children, labels and button templates.</summary>
    internal static class UIBuild
    {
        internal static readonly TMP_FontAsset font = new TMP_FontAsset { name = "StandInFont" };
        internal static string Format(string token, object[] args) => args != null && args.Length > 0 ? string.Format(Language.GetString(token), args) : Language.GetString(token);
        internal static GameObject Root(string name) => new GameObject(name, typeof(RectTransform), typeof(Canvas));
        /// <summary>A child under parent, stretched over it; components are added once it is in place.</summary>
        internal static GameObject Child(string name, Transform parent, params Type[] types)
        {
            var g = new GameObject(name, typeof(RectTransform)); g.transform.SetParent(parent, false);
            foreach (var t in types) g.AddComponent(t);
            return g;
        }
        internal static TextMeshProUGUI Label(string name, Transform parent, string text)
        {
            var l = Child(name, parent, typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            l.text = text; l.font = font; return l;
        }
        /// <summary>An active button template under an inactive holder: it shows nowhere, its clones show where placed.</summary>
        internal static GameObject ButtonTemplate(string name, Transform root)
        {
            var holder = Child("Templates", root); holder.SetActive(false);
            var button = Child(name, holder.transform, typeof(MPButton));
            Child("Label", button.transform, typeof(TextMeshProUGUI), typeof(LanguageTextMeshController)).GetComponent<TextMeshProUGUI>().font = font;
            return button;
        }
        internal static GameObject Clone(GameObject template, Transform parent, string token, UnityAction click, object[] args = null)
        {
            var g = UnityEngine.Object.Instantiate(template, parent);
            var label = g.GetComponentInChildren<LanguageTextMeshController>(true); label.formatArgs = args; label.token = token;
            g.GetComponent<MPButton>().onClick.AddListener(click); return g;
        }
    }

    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair { public string token; public object[] formatParams; }
        public GameObject rootObject, buttonPrefab;
        public TextMeshProUGUI headerLabel, descriptionLabel;
        public RectTransform buttonContainer;
        TokenParamsPair header, description;
        public TokenParamsPair headerToken { get => header; set { header = value; headerLabel.text = UIBuild.Format(value.token, value.formatParams); } }
        public TokenParamsPair descriptionToken { get => description; set { description = value; descriptionLabel.text = UIBuild.Format(value.token, value.formatParams); } }

        public static SimpleDialogBox Create(MPEventSystem owner)
        {
            var root = UIBuild.Root("SimpleDialogBox");
            var box = root.AddComponent<SimpleDialogBox>(); box.rootObject = root;
            box.headerLabel = UIBuild.Label("Header", root.transform, "");
            var content = (RectTransform)UIBuild.Child("Content", root.transform).transform;
            content.anchorMin = content.anchorMax = new Vector2(0.5f, 0.5f); content.sizeDelta = new Vector2(800, 400);
            box.descriptionLabel = UIBuild.Label("Description", content, "");
            box.buttonContainer = (RectTransform)UIBuild.Child("Buttons", root.transform).transform;
            box.buttonPrefab = UIBuild.ButtonTemplate("Button", root.transform);
            return box;
        }
        public GameObject AddActionButton(UnityAction action, string token, bool closeAfterAction = true, params object[] formatParams) =>
            UIBuild.Clone(buttonPrefab, buttonContainer, token, () => { action(); if (closeAfterAction) Destroy(rootObject); }, formatParams);
        public GameObject AddCancelButton(string token, params object[] formatParams) => UIBuild.Clone(buttonPrefab, buttonContainer, token, () => Destroy(rootObject), formatParams);
    }

    /// <summary>Each frame asks for the objective sources of its master and keeps one tracker with a text strip per source.</summary>
    public class ObjectivePanelController : MonoBehaviour
    {
        public static event Action<CharacterMaster, List<ObjectiveSourceDescriptor>> collectObjectiveSources;
        public struct ObjectiveSourceDescriptor : IEquatable<ObjectiveSourceDescriptor>
        {
            public UnityEngine.Object source; public CharacterMaster master; public Type objectiveType;
            public bool Equals(ObjectiveSourceDescriptor o) => source == o.source && master == o.master && objectiveType == o.objectiveType;
            public override bool Equals(object o) => o is ObjectiveSourceDescriptor d && Equals(d);
            public override int GetHashCode() => (source ? source.GetInstanceID() : 0) ^ (master ? master.GetInstanceID() : 0) ^ (objectiveType?.GetHashCode() ?? 0);
        }
        public abstract class ObjectiveTracker
        {
            public ObjectiveSourceDescriptor sourceDescriptor;
            public GameObject stripObject; TextMeshProUGUI label;
            protected abstract string GenerateString();
            protected virtual bool IsDirty() => false;
            /// <summary>Finds the strip's text, which the panel writes from then on.</summary>
            protected virtual void OnStripSet() => label = stripObject ? stripObject.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            internal void SetStrip(GameObject strip) { stripObject = strip; OnStripSet(); }
            internal bool Dirty() => IsDirty();
            internal void Refresh() { if (label) label.text = GenerateString(); }
        }

        public CharacterMaster currentMaster;
        public RectTransform stripContainer;
        readonly List<ObjectiveTracker> trackers = new List<ObjectiveTracker>();
        public IEnumerable<string> lines => trackers.Where(t => t.stripObject).Select(t => t.stripObject.GetComponentInChildren<TextMeshProUGUI>(true)).Where(l => l).Select(l => l.text).ToList();

        /// <summary>Builds a panel on its own canvas for the game program, showing the given master's objectives.</summary>
        public static ObjectivePanelController Open(CharacterMaster master)
        {
            var root = UIBuild.Root("ObjectivePanel");
            var panel = root.AddComponent<ObjectivePanelController>(); panel.currentMaster = master;
            panel.stripContainer = (RectTransform)UIBuild.Child("StripContainer", root.transform).transform;
            panel.stripContainer.anchorMin = new Vector2(0.75f, 0.4f); panel.stripContainer.anchorMax = new Vector2(1, 0.9f);
            return panel;
        }

        void Update()
        {
            var sources = new List<ObjectiveSourceDescriptor>();
            if (currentMaster) collectObjectiveSources?.Invoke(currentMaster, sources);
            foreach (var gone in trackers.Where(t => !sources.Contains(t.sourceDescriptor)).ToList()) { if (gone.stripObject) Destroy(gone.stripObject); trackers.Remove(gone); }
            foreach (var d in sources.Distinct().Where(d => trackers.All(t => !t.sourceDescriptor.Equals(d))).ToList())
            {
                var tracker = (ObjectiveTracker)Activator.CreateInstance(d.objectiveType); tracker.sourceDescriptor = d;
                var strip = (RectTransform)UIBuild.Child("ObjectiveStrip", stripContainer ? stripContainer : transform).transform;
                strip.gameObject.AddComponent<TextMeshProUGUI>().font = UIBuild.font;
                trackers.Add(tracker); tracker.SetStrip(strip.gameObject); tracker.Refresh();
            }
            // Strips stack from the top, 64 px each.
            for (int i = 0; i < trackers.Count; i++)
                if (trackers[i].stripObject && trackers[i].stripObject.transform is RectTransform r)
                { r.anchorMin = new Vector2(0, 1); r.anchorMax = new Vector2(1, 1); r.offsetMin = new Vector2(0, -64 * (i + 1)); r.offsetMax = new Vector2(0, -64 * i); }
            foreach (var t in trackers.ToList()) if (t.Dirty()) t.Refresh();
        }
    }

    public class CharacterSelectController : MonoBehaviour
    {
        LocalUser localUser; SurvivorDef currentSurvivorDef;
        public TextMeshProUGUI survivorName;

        void OnEnable() => global::On.RoR2.UI.CharacterSelectController.Invoke(self => { if (self.survivorName && self.currentSurvivorDef) self.survivorName.text = Language.GetString(self.currentSurvivorDef.displayNameToken); }, this);

        /// <summary>Opens the screen for the game program with the user and survivor in place before it is enabled.</summary>
        public static CharacterSelectController Open(LocalUser user, SurvivorDef survivor)
        {
            // On a screen already open, the player picks another survivor there.
            var open = FindObjectOfType<CharacterSelectController>();
            if (open) { open.currentSurvivorDef = survivor; open.survivorName.text = Language.GetString(survivor.displayNameToken); return open; }
            var root = UIBuild.Root("CharacterSelect");
            root.SetActive(false);
            var controller = root.AddComponent<CharacterSelectController>();
            controller.localUser = user; controller.currentSurvivorDef = survivor;
            controller.survivorName = UIBuild.Label("SurvivorName", root.transform, "");
            var template = UIBuild.ButtonTemplate("Button", root.transform);
            UIBuild.Clone(template, root.transform, "Back", () => Destroy(root));
            root.SetActive(true);
            return controller;
        }
    }
}

namespace RoR2.UI.LogBook
{
    public class LogBookController : MonoBehaviour
    {
        public RectTransform categoryContainer;
        public GameObject categoryButtonPrefab;
        public TextMeshProUGUI pageLabel;
        static readonly string[] categories = { "Items", "Equipment", "Monsters", "Survivors", "Environments", "Lore" };

        /// <summary>Fills the category container; a category already there is not added again.</summary>
        public void BuildCategoriesButtons() => global::On.RoR2.UI.LogBook.LogBookController.Invoke(self =>
        {
            foreach (var category in categories)
            {
                var token = "LOGBOOK_CATEGORY_" + category.ToUpperInvariant();
                Language.SetString(token, category);
                if (self.categoryContainer.Find(token)) continue;
                UIBuild.Clone(self.categoryButtonPrefab, self.categoryContainer, token, () => { if (self.pageLabel) self.pageLabel.text = Language.GetString(token); }).name = token;
            }
        }, this);

        /// <summary>Opens the logbook for the game program: its categories, the page they show, and Back.</summary>
        public static LogBookController Open()
        {
            var root = UIBuild.Root("LogBook");
            var book = root.AddComponent<LogBookController>();
            UIBuild.Label("Title", root.transform, "Logbook");
            book.categoryContainer = (RectTransform)UIBuild.Child("CategoryContainer", root.transform).transform;
            book.pageLabel = UIBuild.Label("Page", root.transform, "");
            book.categoryButtonPrefab = UIBuild.ButtonTemplate("CategoryButton", root.transform);
            UIBuild.Clone(book.categoryButtonPrefab, root.transform, "Back", () => Destroy(root));
            book.BuildCategoriesButtons();
            return book;
        }
    }
}

namespace On.RoR2.UI.LogBook
{
    public static class LogBookController
    {
        public delegate void orig_BuildCategoriesButtons(global::RoR2.UI.LogBook.LogBookController self);
        public delegate void hook_BuildCategoriesButtons(orig_BuildCategoriesButtons orig, global::RoR2.UI.LogBook.LogBookController self);
        static readonly List<hook_BuildCategoriesButtons> hooks = new List<hook_BuildCategoriesButtons>();
        public static event hook_BuildCategoriesButtons BuildCategoriesButtons { add => hooks.Add(value); remove => hooks.Remove(value); }
        // The last hook added is outermost; each orig runs the next, the innermost is the game's own body.
        internal static void Invoke(orig_BuildCategoriesButtons body, global::RoR2.UI.LogBook.LogBookController self) { var chain = body; foreach (var h in hooks.ToArray()) { var next = chain; chain = s => h(next, s); } chain(self); }
    }
}

namespace On.RoR2.UI
{
    public static class CharacterSelectController
    {
        public delegate void orig_OnEnable(global::RoR2.UI.CharacterSelectController self);
        public delegate void hook_OnEnable(orig_OnEnable orig, global::RoR2.UI.CharacterSelectController self);
        static readonly List<hook_OnEnable> hooks = new List<hook_OnEnable>();
        public static event hook_OnEnable OnEnable { add => hooks.Add(value); remove => hooks.Remove(value); }
        internal static void Invoke(orig_OnEnable body, global::RoR2.UI.CharacterSelectController self) { var chain = body; foreach (var h in hooks.ToArray()) { var next = chain; chain = s => h(next, s); } chain(self); }
    }
}

namespace StandIn
{
    /// <summary>Reads the open UI as text, one block per active root canvas, and clicks its buttons by number.</summary>
    public static class Screen
    {
        public static string Describe() { var sb = new StringBuilder(); Walk(sb); return sb.ToString(); }
        /// <summary>Clicks button n as numbered by Describe; false if there is no such button.</summary>
        public static bool Click(int n)
        {
            var buttons = Walk(new StringBuilder());
            if (n < 1 || n > buttons.Count) return false;
            buttons[n - 1].onClick.Invoke(); return true;
        }

        static List<Button> Walk(StringBuilder sb)
        {
            var buttons = new List<Button>();
            foreach (var root in GameObject.all.Where(g => g && g.activeInHierarchy && g.transform.parent == null && g.GetComponent<Canvas>() is var c && c && c.enabled).ToList())
            { sb.Append("== ").Append(root.name).AppendLine(" =="); Node(root, sb, buttons); }
            return buttons;
        }

        static void Node(GameObject g, StringBuilder sb, List<Button> buttons)
        {
            if (!g.activeInHierarchy) return;
            var grid = g.GetComponent<GridLayoutGroup>();
            if (grid && grid.enabled)
            {
                var cells = Children(g).Select(c => Cell(c, buttons)).ToList();
                var columns = grid.Columns(cells.Count);
                for (int i = 0; i < cells.Count; i += columns) sb.Append("  ").AppendLine(string.Join(" | ", cells.Skip(i).Take(columns)));
                return;
            }
            var button = g.GetComponent<Button>();
            if (button && button.enabled) { sb.Append("  ").AppendLine(Cell(g, buttons)); return; }
            var text = g.GetComponent<TMP_Text>();
            if (text && text.enabled && !string.IsNullOrEmpty(text.text)) foreach (var line in Shown(text).Split('\n')) sb.Append("  ").AppendLine(line);
            foreach (var child in Children(g)) Node(child, sb, buttons);
        }

        static IEnumerable<GameObject> Children(GameObject g) => g.transform.children.Where(t => t && t.gameObject.activeInHierarchy).Select(t => t.gameObject).ToList();
        static Button Clickable(GameObject g) => g.GetComponent<Button>() is var b && b && b.enabled && b.interactable ? b : null;
        static string Shown(TMP_Text t) => t.richText ? Regex.Replace(t.text, "<[^>]*>", "") : t.text;

        /// <summary>A cell reads as its texts on one line, numbered when it is a clickable button.</summary>
        static string Cell(GameObject g, List<Button> buttons)
        {
            var label = string.Join(" ", g.GetComponentsInChildren<TMP_Text>().Where(t => t.enabled && !string.IsNullOrEmpty(t.text)).Select(t => Shown(t).Replace("\n", " ")));
            var button = Clickable(g);
            if (button == null) return label;
            buttons.Add(button); return "[" + buttons.Count + "] " + label;
        }
    }
}
