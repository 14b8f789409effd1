/*
 * Adds a Woodcutting talent side panel to the game's skills dialog through Harmony patches. After
 * the dialog builds its skill rows, Setup adds or reuses an arrow button on each row and shrinks
 * the level bars to make room; only the Woodcutting row's arrow opens the panel. The panel is
 * built lazily on the first Open. Refresh then rewrites every label and node tint from
 * Plugin.ActiveState, and KeepOnScreen docks the panel beside the dialog's frame. All widgets live
 * in static fields, so a new dialog instance triggers Destroy, and closing the dialog triggers
 * Hide.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SkillTalentTrees
{
    internal static class TalentUI
    {
        private static readonly Color Gold = new Color(.95f, .69f, .26f, 1f);
        private static readonly Color Cream = new Color(.90f, .84f, .70f, 1f);
        /// <summary>
        /// Names and Descriptions are indexed by talent number, as are the node positions and icon
        /// prefabs in Build, so the entries must stay in the same order.
        /// </summary>
        private static readonly string[] Names = {
            "Steady Swing", "Careful Edge", "Lucky Chop", "Timber Haul", "Kindling",
            "Seasoned Cutter", "Woodland Porter", "Resin Tapper"
        };
        private static readonly string[] Descriptions = {
            "Axe attacks cost 8% less stamina per rank.\nMaximum: 40% less stamina.",
            "Axes lose 10% less durability per rank.\nMaximum: 50% less durability loss.",
            "Each successful axe hit has a 10% chance per rank to drop +1 matching wood.\nMaximum: 50% per hit on a tree or log.",
            "Carried wood weighs 10% less per rank.\nMaximum: 50% less weight in your inventory.",
            "20% chance per rank to gain +1 ordinary wood per damaging tree/log hit. Maximum: guaranteed extra wood.",
            "Gain 20% more Woodcutting XP per rank. Maximum: double XP from normal skill gains.",
            "Reduce remaining carried wood weight by 8% per rank. Maximum: 40%; combines with Timber Haul for 70% total.",
            "10% chance per rank to collect +1 resin on each damaging axe hit against a tree or log. Maximum: 50%."
        };
        /// <summary>
        /// Build fills one button and one rank label per talent, and Refresh indexes them by talent
        /// number.
        /// </summary>
        private static readonly Button[] nodes = new Button[TalentState.Count];
        private static readonly TMP_Text[] ranks = new TMP_Text[TalentState.Count];
        private static SkillsDialog dialog;
        private static RectTransform frame;
        private static GameObject panel;
        private static TMP_FontAsset font;
        private static TMP_Text summary, detail, hint;
        private static Button reset, practice;
        /// <summary>
        /// The talent shown in the detail text; it starts at 0 and changes when a node is clicked,
        /// hovered or selected.
        /// </summary>
        private static int selected;
        /// <summary>
        /// Reset takes two clicks: the first click sets this flag, the second performs the reset,
        /// and any other action, Open or Hide clears it.
        /// </summary>
        private static bool confirmReset;

        [HarmonyPatch(typeof(SkillsDialog), "Setup")]
        private static class SetupPatch
        {
            /// <summary>
            /// Calls the non-public Skills.GetSkill for WoodCutting by reflection before the dialog
            /// builds its rows; the return value is discarded, so only the call's side effects
            /// matter.
            /// </summary>
            private static void Prefix(Player player)
            {
                AccessTools.Method(typeof(Skills), "GetSkill").Invoke(player.GetSkills(), new object[] { Skills.SkillType.WoodCutting });
            }
            /// <summary>
            /// Harmony injects the dialog's private m_elements field, which holds the row objects
            /// the original Setup created.
            /// </summary>
            private static void Postfix(SkillsDialog __instance, Player player, List<GameObject> ___m_elements)
            {
                Setup(__instance, player, ___m_elements);
            }
        }

        [HarmonyPatch(typeof(SkillsDialog), "OnClose")]
        private static class ClosePatch
        {
            /// <summary>
            /// Hide rather than Destroy, so the panel that was built is reused the next time the
            /// same dialog opens.
            /// </summary>
            private static void Postfix() { Hide(); }
        }

        private static void Setup(SkillsDialog owner, Player p, List<GameObject> rows)
        {
            // The cached panel and frame belong to the previous dialog instance, so they are torn
            // down before switching.
            if (dialog != owner) { Destroy(); dialog = owner; }
            List<Skills.Skill> skills = p.GetSkills().GetSkillList();
            // Labels borrow the font of the dialog's row prefab so they match it; Jotunn's Averia
            // Sans Libre is used if the prefab has no TMP text.
            TMP_Text sample = owner.m_elementPrefab.GetComponentInChildren<TMP_Text>(true);
            font = sample ? sample.font : GUIManager.Instance.TMP_AveriaSansLibre;

            // Skills and rows are paired by index, and the loop stops at the shorter list.
            for (int i = 0; i < skills.Count && i < rows.Count; i++)
            {
                GameObject row = rows[i];
                // Setup runs every time the dialog opens and may see the same rows again; finding
                // the named arrow avoids adding a second arrow and shifting the bars twice.
                Transform existing = row.transform.Find("WoodcuttingTalentArrow");
                Button button;
                if (existing)
                {
                    button = existing.GetComponent<Button>();
                }
                else
                {
                    button = NativeButton(row.transform, ">", 0, 0, 23, 22, null);
                    button.gameObject.name = "WoodcuttingTalentArrow";
                    RectTransform r = (RectTransform)button.transform;
                    // Right-edge anchors with a right pivot keep the 23-wide button flush against
                    // the row's right side, centred vertically.
                    r.anchorMin = r.anchorMax = new Vector2(1, .5f); r.pivot = new Vector2(1, .5f); r.anchoredPosition = Vector2.zero;
                    foreach (string path in new[] { "levelbar_total", "levelbar", "currentlevel" })
                    {
                        Transform tr = Utils.FindChild(row.transform, path, Utils.IterativeSearchType.DepthFirst);
                        if (tr is RectTransform rt)
                        {
                            // Stretched bars give up 26 units at the right edge. Fixed-width bars
                            // shrink by 26 (never below 10) and move left by 13; with a centred
                            // pivot the left edge stays put. Example: width 200 at x 0 becomes
                            // width 174 at x -13, so the right edge moves from 100 to 74.
                            if (rt.anchorMin.x != rt.anchorMax.x) rt.offsetMax -= new Vector2(26, 0);
                            else { rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(10, rt.rect.width - 26)); rt.anchoredPosition -= new Vector2(13, 0); }
                        }
                    }
                    Transform lt = Utils.FindChild(row.transform, "leveltext", Utils.IterativeSearchType.DepthFirst);
                    if (lt) ((RectTransform)lt).anchoredPosition -= new Vector2(13, 0);
                }
                // Every row gets an arrow, but only the Woodcutting row's arrow is interactable
                // and has a listener.
                bool enabled = skills[i].m_info.m_skill == Skills.SkillType.WoodCutting;
                // Listeners are cleared first so a reused arrow does not pile up duplicate Open
                // calls.
                button.onClick.RemoveAllListeners(); button.interactable = enabled;
                if (enabled) button.onClick.AddListener(() => Open());
                UITooltip tip = button.GetComponent<UITooltip>() ?? button.gameObject.AddComponent<UITooltip>();
                tip.Set("Talents", enabled ? "Open the Woodcutting talent tree" : "This skill's talent tree is not built yet.", owner.m_tooltipAnchor, Vector2.zero);
            }
            // The panel starts hidden each time the dialog is set up.
            Hide();
        }

        /// <summary>
        /// Picks the largest sprite-backed image that is 220 to 650 wide and at least 300 tall.
        /// Because the area comparison is strict, the first of equal-sized images wins. Returns the
        /// dialog root when no image qualifies.
        /// </summary>
        private static RectTransform FindFrame()
        {
            RectTransform best = (RectTransform)dialog.transform;
            float area = 0;
            foreach (Image image in dialog.GetComponentsInChildren<Image>(true))
            {
                // Images inside the side panel are skipped so the panel never docks against
                // itself.
                if (panel && image.transform.IsChildOf(panel.transform)) continue;
                RectTransform rt = image.rectTransform;
                float a = rt.rect.width * rt.rect.height;
                if (image.sprite && rt.rect.width >= 220 && rt.rect.width <= 650 && rt.rect.height >= 300 && a > area) { best = rt; area = a; }
            }
            return best;
        }

        private static void Open()
        {
            if (!dialog || !Player.m_localPlayer) return;
            if (!panel) Build();
            // The panel is activated first because Refresh and KeepOnScreen return early while it
            // is inactive; SetAsLastSibling draws it above the dialog's other children.
            panel.SetActive(true); panel.transform.SetAsLastSibling(); confirmReset = false; Refresh(); KeepOnScreen();
        }

        private static void Build()
        {
            frame = FindFrame();
            // The left-middle pivot lets KeepOnScreen place the panel's left edge a fixed gap
            // beyond the frame.
            panel = GUIManager.Instance.CreateWoodpanel(dialog.transform, new Vector2(.5f, .5f), new Vector2(.5f, .5f), Vector2.zero, 286, 540, false);
            panel.name = "WoodcuttingTalentSidePanel";
            ((RectTransform)panel.transform).pivot = new Vector2(0, .5f);
            TMP_Text title = Text(panel.transform, "WOODCUTTING", 135, 26, 232, 30, 23, Gold);
            if (GUIManager.Instance.TMP_Norse) title.font = GUIManager.Instance.TMP_Norse;
            NativeButton(panel.transform, "x", 264, 24, 23, 23, Hide);
            summary = Text(panel.transform, "", 143, 59, 260, 38, 14, Cream);
            // Node centres in panel space, with y measured downward from the top (see Place): one
            // root node, then tiers of two, three and two nodes.
            float[] x = { 143, 94, 192, 45, 143, 241, 94, 192 }, y = { 108, 181, 181, 254, 254, 254, 327, 327 };
            // Each branch runs from 22 below the parent's centre to 22 above the child's, near the
            // rims of the 48-high nodes. Example: from parent 0 at (143,108) to child 1 at
            // (94,181), the line runs from (143,130) to (94,159). Because i starts at 1, no lines
            // are drawn into talent 0.
            for (int i = 1; i < TalentState.Count; i++) foreach (int parent in TalentState.Parents[i]) Line(new Vector2(x[parent], y[parent] + 22), new Vector2(x[i], y[i] - 22));
            string[] prefabs = { "AxeStone", "AxeBronze", "Wood", "RoundLog", "FineWood", "AxeIron", "BeltStrength", "Resin" };
            for (int i = 0; i < TalentState.Count; i++)
            {
                // Each closure needs its own copy of the loop index; capturing i directly would
                // share one variable.
                int captured = i;
                nodes[i] = NativeButton(panel.transform, "", x[i], y[i], 48, 48, () =>
                {
                    selected = captured;
                    TalentState state = Plugin.ActiveState();
                    // The purchase is saved only when Buy succeeds outside practice mode.
                    if (state.Buy(captured) && !Plugin.Instance.Practice) Plugin.Persist(Player.m_localPlayer);
                    confirmReset = false; Refresh();
                });
                EventTrigger trigger = nodes[i].gameObject.AddComponent<EventTrigger>();
                var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter }; enter.callback.AddListener(_ => { selected = captured; Refresh(); }); trigger.triggers.Add(enter);
                var select = new EventTrigger.Entry { eventID = EventTriggerType.Select }; select.callback.AddListener(_ => { selected = captured; Refresh(); }); trigger.triggers.Add(select);
                // A node gets no icon when ObjectDB is missing, the prefab name is unknown, or the
                // item has no icons.
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefabs[i]) : null;
                ItemDrop item = prefab ? prefab.GetComponent<ItemDrop>() : null;
                if (item && item.m_itemData.m_shared.m_icons.Length > 0)
                {
                    GameObject icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
                    icon.transform.SetParent(nodes[i].transform, false);
                    Image image = icon.GetComponent<Image>(); image.sprite = item.m_itemData.m_shared.m_icons[0]; image.preserveAspect = true; image.raycastTarget = false;
                    Place((RectTransform)icon.transform, 24, 21, 32, 32);
                }
                // Sits near the bottom of the 48-high node; Refresh overwrites the placeholder
                // text.
                ranks[i] = Text(nodes[i].transform, "0/5", 24, 43, 48, 18, 12, Cream);
            }
            detail = Text(panel.transform, "", 143, 407, 254, 104, 13, Cream);
            detail.alignment = TextAlignmentOptions.TopLeft;
            // The first click only flips confirmReset, and Refresh then relabels the button to
            // "Confirm reset".
            reset = NativeButton(panel.transform, "Reset talents (free)", 143, 476, 246, 25, () => { if (confirmReset) { Plugin.ActiveState().Reset(); if (!Plugin.Instance.Practice) Plugin.Persist(Player.m_localPlayer); confirmReset = false; } else confirmReset = true; Refresh(); });
            practice = NativeButton(panel.transform, "", 143, 506, 246, 25, () => { Plugin.TogglePractice(); confirmReset = false; Refresh(); });
            hint = Text(panel.transform, "", 143, 529, 266, 17, 10, Cream);
        }

        private static void Place(RectTransform r, float x, float y, float w, float h)
        {
            // Anchors to the parent's top-left corner with a centred pivot, so (x, y) is the
            // element's centre measured right and down from that corner; y is negated because
            // Unity's y axis grows upward.
            r.anchorMin = r.anchorMax = new Vector2(0, 1); r.pivot = new Vector2(.5f, .5f); r.sizeDelta = new Vector2(w, h); r.anchoredPosition = new Vector2(x, -y);
        }
        private static TMP_Text Text(Transform parent, string value, float x, float y, float w, float h, int size, Color color)
        {
            GameObject go = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false); Place((RectTransform)go.transform, x, y, w, h);
            TextMeshProUGUI t = go.GetComponent<TextMeshProUGUI>(); t.font = font; t.fontSize = size; t.color = color; t.alignment = TextAlignmentOptions.Center; t.textWrappingMode = TextWrappingModes.Normal; t.raycastTarget = false; t.text = value; return t;
        }
        private static Button NativeButton(Transform parent, string text, float x, float y, float w, float h, UnityAction click)
        {
            // Jotunn creates the button at zero position, then Place replaces its anchors and
            // position.
            GameObject go = GUIManager.Instance.CreateButton(text, parent, Vector2.zero, Vector2.zero, Vector2.zero, w, h);
            Place((RectTransform)go.transform, x, y, w, h); Button b = go.GetComponent<Button>();
            // A null click leaves the button without a handler; Setup's arrows rely on this and
            // add their own listeners.
            b.onClick.RemoveAllListeners(); if (click != null) b.onClick.AddListener(click);
            SetButtonText(b, text);
            return b;
        }
        private static void SetButtonText(Button button, string value)
        {
            // Styles whichever label the button template holds, TextMeshPro or legacy Text.
            TMP_Text t = button.GetComponentInChildren<TMP_Text>(true); if (t) { t.text = value; t.fontSize = 14; t.color = Gold; }
            Text legacy = button.GetComponentInChildren<Text>(true); if (legacy) { legacy.text = value; legacy.fontSize = 14; legacy.color = Gold; }
        }
        private static void Line(Vector2 from, Vector2 to)
        {
            GameObject go = new GameObject("Branch", typeof(RectTransform), typeof(Image)); go.transform.SetParent(panel.transform, false); Vector2 mid = (from + to) * .5f;
            Place((RectTransform)go.transform, mid.x, mid.y, Vector2.Distance(from, to), 1.5f);
            // y is negated because Place's y runs downward. Example: from (143,130) to (94,159),
            // Atan2(-29, -49) gives about -149.4 degrees.
            go.transform.localRotation = Quaternion.Euler(0, 0, Mathf.Atan2(-(to.y - from.y), to.x - from.x) * Mathf.Rad2Deg);
            go.GetComponent<Image>().color = new Color(.65f, .45f, .18f, .7f); go.GetComponent<Image>().raycastTarget = false;
        }

        internal static void Refresh()
        {
            // Refresh is internal and can be called from outside this class; it does nothing while
            // the panel is unbuilt or hidden, or when there is no local player.
            if (!panel || !panel.activeInHierarchy || !Player.m_localPlayer) return;
            TalentState state = Plugin.ActiveState();
            summary.text = string.Format("Level {0:0}  |  Points: {1}\n{2}", Player.m_localPlayer.GetSkillLevel(Skills.SkillType.WoodCutting), state.Available, Plugin.Instance.Practice ? "PRACTICE ALLOCATIONS" : "1 point / 5 levels  |  +5 at level 100");
            for (int i = 0; i < TalentState.Count; i++)
            {
                ranks[i].text = state.Ranks[i] + "/5";
                // The selected node gets the gold tint even when it is locked; other nodes are
                // white when unlocked and grey when locked.
                ColorBlock cb = nodes[i].colors; cb.normalColor = i == selected ? new Color(1f, .8f, .42f) : (state.Unlocked(i) ? Color.white : new Color(.42f, .42f, .42f)); nodes[i].colors = cb;
            }
            bool unlocked = state.Unlocked(selected);
            detail.text = "<color=#efb042><b>" + Names[selected] + "  " + state.Ranks[selected] + "/5</b></color>\n" + Descriptions[selected];
            // Joins every parent at full rank: for parents A and B it gives "A 5/5 or B 5/5", and
            // it stays empty when there are no parents.
            string need = ""; foreach (int p in TalentState.Parents[selected]) need += (need.Length > 0 ? " or " : "") + Names[p] + " 5/5";
            // The status line is chosen in order: locked, fully trained at 5, no points left,
            // otherwise the invest prompt.
            detail.text += "\n<color=#efb042>" + (!unlocked ? "Requires " + need : state.Ranks[selected] == 5 ? "Fully trained" : (state.Available <= 0 ? "No available points" : "Click this node to invest 1 point")) + "</color>";
            // Reset is disabled for read-only state and when no points have been spent.
            reset.interactable = !state.ReadOnly && state.Spent > 0;
            SetButtonText(reset, confirmReset ? "Confirm reset" : "Reset talents (free)");
            SetButtonText(practice, Plugin.Instance.Practice ? "Leave practice mode" : "Practice with temporary points");
            hint.text = state.ReadOnly ? "Save data preserved; see game log." : (Plugin.Instance.Practice ? "Use a test world: extra wood remains afterward." : "25 points at level 100. Click nodes to invest.");
        }

        internal static void KeepOnScreen()
        {
            if (!panel || !panel.activeInHierarchy || !frame) return;
            RectTransform rt = (RectTransform)panel.transform;
            // Docks the panel first on the right, with its left edge 10 units past the frame's
            // xMax and vertically centred on the frame.
            rt.position = frame.TransformPoint(new Vector3(frame.rect.xMax + 10, frame.rect.center.y, 0));
            Vector3[] c = new Vector3[4]; rt.GetWorldCorners(c);
            Canvas canvas = panel.GetComponentInParent<Canvas>();
            Camera cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // c[2] is the top-right corner; if it lands within 8 pixels of the screen's right
            // edge, the panel moves to the frame's left side, 10 units clear of it.
            if (RectTransformUtility.WorldToScreenPoint(cam, c[2]).x > Screen.width - 8) rt.position = frame.TransformPoint(new Vector3(frame.rect.xMin - rt.rect.width - 10, frame.rect.center.y, 0));
            rt.GetWorldCorners(c); Vector2 lo = RectTransformUtility.WorldToScreenPoint(cam, c[0]), hi = RectTransformUtility.WorldToScreenPoint(cam, c[2]);
            // Pixel nudges that keep an 8-pixel margin on every side. Example: lo.x of 3 gives dx
            // +5, and hi.y of Screen.height + 2 gives dy -10.
            float dx = Mathf.Max(0, 8 - lo.x) - Mathf.Max(0, hi.x - Screen.width + 8), dy = Mathf.Max(0, 8 - lo.y) - Mathf.Max(0, hi.y - Screen.height + 8);
            // Shifts under 0.1 pixel total are ignored; larger shifts are converted back to world
            // space on the parent's plane.
            if (Mathf.Abs(dx) + Mathf.Abs(dy) > .1f)
            { Vector2 p = RectTransformUtility.WorldToScreenPoint(cam, rt.position); Vector3 world; if (RectTransformUtility.ScreenPointToWorldPointInRectangle((RectTransform)rt.parent, p + new Vector2(dx, dy), cam, out world)) rt.position = world; }
        }

        internal static void Hide()
        {
            // The panel stays built for reuse, and the pending reset confirmation is dropped.
            if (panel) panel.SetActive(false); confirmReset = false;
        }
        internal static void Destroy()
        {
            // Clears the cached references so the next Open rebuilds the panel; the nodes and
            // ranks arrays keep the destroyed buttons until Build overwrites them.
            if (panel) Object.Destroy(panel); panel = null; dialog = null; frame = null;
        }
    }
}
