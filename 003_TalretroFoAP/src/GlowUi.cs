/*
 * Adds a "Customize" tab beside the game's Upgrade tab and a panel over the crafting area where
 * the player sets the glow of a weapon they carry: its colour, strength, size and, when enabled,
 * where it sits. OnUpdatePanel is the entry point. It builds everything once through Build, shows
 * the tab only while the Upgrade tab shows, and while the panel is open it refreshes the weapon
 * list every 0.4 s and redraws through Refresh when something has changed. Each control handler
 * loads the selected item's GlowSettings from GlowStore, changes one field and passes the result
 * to Commit. Commit validates the settings against the item's progress, saves them and sets dirty,
 * so the next OnUpdatePanel redraws. All state is static, so there is one panel, one selection and
 * one hue and shade choice for the whole game session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace Talretro.FoAP {

    // A customize tab next to the game's Upgrade tab. The tab is a copy of
    // the Upgrade tab button. The window it opens is laid over the crafting
    // panel, with a list of the weapons you carry on one side and the glow
    // controls on the other.
    internal static class GlowUi {

        /// <summary>
        /// The copied tab. Its interactable flag doubles as the selected look: it is false while
        /// the panel is open.
        /// </summary>
        static Button tab;
        /// <summary>
        /// Null until Build succeeds. Build returns at once when it is set, so the UI is made only
        /// once.
        /// </summary>
        static GameObject panel;
        static bool entering = false;
        /// <summary>
        /// True from OnTab until EndCustom. InCustom exposes it to other code.
        /// </summary>
        static bool custom;

        static TMP_FontAsset font;
        static TMP_Text title;
        static TMP_Text info;
        static TMP_Text strengthText;
        static TMP_Text placeInfo;
        static TMP_Text colourInfo;

        /// <summary>
        /// Swatch images and the text used as a "●" mark. Each list is parallel to its source:
        /// presets by preset index, hues by hue index, shades by index into ShadeSat.
        /// </summary>
        static Image standardImg;
        static readonly List<Image> presetImg = new List<Image>();
        static readonly List<TMP_Text> presetMark = new List<TMP_Text>();
        static readonly List<Image> hueImg = new List<Image>();
        static readonly List<Image> shadeImg = new List<Image>();
        static TMP_Text standardMark;
        static readonly List<TMP_Text> hueMark = new List<TMP_Text>();
        static readonly List<TMP_Text> shadeMark = new List<TMP_Text>();
        /// <summary>
        /// Filled only when GlowRules.PlacementUi is on. Index i is the anchor number passed to
        /// Anchor(i).
        /// </summary>
        static readonly List<Button> anchorBtn = new List<Button>();
        static readonly List<Button> listB = new List<Button>();
        static readonly List<TMP_Text> anchorTxt = new List<TMP_Text>();

        static Slider strengthSl, sizeSl;
        static TMP_Text sizeText;
        static TMP_Text placeHint;
        /// <summary>
        /// Fine-position controls, indexed by axis 0..2 in the same order as the axis argument of
        /// Fine.
        /// </summary>
        static readonly List<Button> fineMinus = new List<Button>();
        static readonly List<Button> finePlus = new List<Button>();
        static readonly List<TMP_Text> fineText = new List<TMP_Text>();
        /// <summary>
        /// The item and quality that Refresh last drew. OnUpdatePanel compares against them to
        /// redraw when the selection changes or the weapon is refined while the panel is open.
        /// </summary>
        static ItemDrop.ItemData shown;
        static int shownQuality = -1;
        /// <summary>
        /// Starts true, and every change sets it again, so the next open update redraws.
        /// </summary>
        static bool dirty = true;
        /// <summary>
        /// True while Refresh writes slider ranges and values. Changing a slider's min or max can
        /// move its value and raise onValueChanged, and the slider listeners ignore that while this
        /// is set, so nothing is saved by a redraw.
        /// </summary>
        static bool setting;

        const float ListW = 220f;
        static Button resetB;

        // The list is filled from the inventory, an item in a chest does
        // not count, and it is kept small.
        const int Hues = 18;
        /// <summary>
        /// Both the number of row buttons Build makes and the cap in CollectItems. A twelfth
        /// eligible weapon is simply not listed.
        /// </summary>
        const int MaxList = 11;

        /// <summary>
        /// Set in Build before any GBtn call, because GBtn copies gui.m_tabUpgrade.
        /// </summary>
        static InventoryGui gui;
        static GameObject body;
        static GameObject rightCol;
        /// <summary>
        /// One-shot flags. Each is set after the first pass and never cleared.
        /// </summary>
        static bool fitLogged, layoutLogged;
        /// <summary>
        /// The weapon being edited, or null when the list is empty. Item returns it, and every
        /// handler goes through that.
        /// </summary>
        static ItemDrop.ItemData sel;
        /// <summary>
        /// Row-parallel lists. Row k shows listItems[k], and the row's click calls PickItem(k), so
        /// the order of listItems must match the rows.
        /// </summary>
        static readonly List<Image> listIcon = new List<Image>();
        static readonly List<Image> listSel = new List<Image>();
        static readonly List<TMP_Text> listTxt = new List<TMP_Text>();
        static readonly List<GameObject> listBtn = new List<GameObject>();
        static readonly List<ItemDrop.ItemData> listItems = new List<ItemDrop.ItemData>();
        /// <summary>
        /// Unscaled time after which the next list rescan may run. OnTab sets it to 0 so the first
        /// update rescans at once.
        /// </summary>
        static float nextList;

        // Six shades, from white through full colour to dark, and a row
        // of eighteen hues
        static int hue = 0;
        /// <summary>
        /// Index 3 is saturation 1 and value 1, pure colour. Hue and shade are UI choices only and
        /// are never read back from saved settings.
        /// </summary>
        static int shade = 3;

        /// <summary>
        /// Index-paired with ShadeVal. For example, shade 0 is saturation 0 and value 1 (white),
        /// and shade 5 is saturation 1 and value 0.5 (the colour at half brightness).
        /// </summary>
        static readonly float[] ShadeSat = new float[] { 0f, 0.4f, 0.7f, 1f, 1f, 1f };
        static readonly float[] ShadeVal = new float[] { 1f, 1f, 1f, 1f, 0.75f, 0.5f };
        /// <summary>
        /// Locked swatches are lerped 80% toward this grey, so they keep a hint of their colour.
        /// </summary>
        static readonly Color Dim = new Color(.45f, .45f, .45f, .5f);
        static readonly Color Panel = new Color(.2f, .15f, .12f, 1f);
        static readonly Color ListBg = new Color(.085f, .06f, .05f, 1f);
        static readonly Color RowOn = new Color(.85f, .55f, .15f, .35f);
        static readonly Color RowHover = new Color(1f, 1f, 1f, .08f);
        static readonly Color Btn = new Color(.25f, .2f, .14f, .95f);
        static readonly Color BtnOn = new Color(.62f, .45f, .17f, 1f);

        /// <summary>
        /// Every UI object starts with a RectTransform. SetParent with false keeps local values, so
        /// the new object is not moved to keep its world position.
        /// </summary>
        static GameObject Go(string name, Transform parent) {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        /// <summary>
        /// A negative size leaves that axis untouched. Height always gets a matching minHeight.
        /// Width is a hard minimum only when asked, otherwise minWidth 0 lets it shrink.
        /// </summary>
        static void Size(GameObject o, float w, float h, bool hard = false) {
            LayoutElement le = o.GetComponent<LayoutElement>() ?? o.AddComponent<LayoutElement>();
            if (w >= 0) { le.preferredWidth = w; le.minWidth = hard ? w : 0f; }
            if (h >= 0) { le.preferredHeight = h; le.minHeight = h; }
        }

        /// <summary>
        /// A width of -1 (the default) means no preferred width, so the label takes what its layout
        /// group gives it.
        /// </summary>
        static TMP_Text Label(Transform p, string txt, float size, TextAlignmentOptions al, float h,
            float w = -1f) {
            GameObject o = Go("t", p);
            var t = o.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.text = txt;
            t.alignment = al;
            t.raycastTarget = false;
            // gold text in the game's own font, which is what makes the
            // window look like one with the station
            t.enableWordWrapping = true;
            t.color = new Color(1f, .93f, .80f, 1f);
            Size(o, w, h);
            return t;
        }

        static GameObject Row(Transform p, float h, float spacing = 4f) {
            GameObject o = Go("row", p);
            HorizontalLayoutGroup hl = o.AddComponent<HorizontalLayoutGroup>();
            hl.spacing = spacing;
            hl.childControlWidth = true; hl.childControlHeight = true;
            hl.childForceExpandWidth = false; hl.childForceExpandHeight = true;
            Size(o, -1, h);
            // it has to SHRINK with the panel, not refuse to go below its
            // own line, or the panel can never be made narrower than it
            o.GetComponent<LayoutElement>().minWidth = 0f;
            return o;
        }

        /// <summary>
        /// A row with a flexible name on the left and a 170-wide value on the right. It returns the
        /// name and hands back the value label. The name gives way with an ellipsis first when the
        /// row is narrow.
        /// </summary>
        static TMP_Text Head(Transform p, string txt, out TMP_Text value) {
            GameObject row = Row(p, 18f, 4f);
            TMP_Text t = Label(row.transform, txt, 15f, TextAlignmentOptions.Left, 18f);
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            LayoutElement le = t.GetComponent<LayoutElement>();
            le.flexibleWidth = 1f; le.minWidth = 0f;
            value = Label(row.transform, "", 14f, TextAlignmentOptions.Right, 18f, 170f);
            value.enableWordWrapping = false;
            value.overflowMode = TextOverflowModes.Overflow;
            return t;
        }

        /// <summary>
        /// A flat coloured button. Its label is stretched over the whole button and its
        /// LayoutElement is removed, so the text plays no part in sizing. The caller sets the size
        /// through w and h and later writes "●" into the returned mark.
        /// </summary>
        static Button Button(Transform p, string label, Color col, float w, float h,
            UnityAction act, out Image img, out TMP_Text mark) {
            GameObject o = Go("b", p);
            img = o.AddComponent<Image>(); img.color = col;
            var b = o.AddComponent<Button>();
            b.targetGraphic = img;
            b.onClick.AddListener(act);
            mark = Label(o.transform, label, 14f, TextAlignmentOptions.Center, -1f);
            RectTransform rt = mark.rectTransform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            LayoutElement le = mark.GetComponent<LayoutElement>();
            if (le != null) UnityEngine.Object.Destroy(le);
            Size(o, w, h);
            return b;
        }

        // A button copied from the game's own Upgrade tab, so it looks like
        // the station's. The copy's onClick is replaced, so nothing of the
        // Upgrade tab's own listeners comes along, and its label is set to
        // autosize.
        static Button GBtn(Transform p, string label, float w, float h, UnityAction act,
            TextAlignmentOptions al = TextAlignmentOptions.Center) {
            // Requires gui to be set, which Build does before its first call here.
            GameObject o = UnityEngine.Object.Instantiate(gui.m_tabUpgrade.gameObject, p, false);
            o.name = "FoapBtn";
            o.SetActive(true);
            Button b = o.GetComponent<Button>();
            b.onClick = new Button.ButtonClickedEvent();
            b.onClick.AddListener(act);
            b.interactable = true;
            TMP_Text t = o.GetComponentInChildren<TMP_Text>(true);
            if (t != null) {
                t.text = label;
                t.enableAutoSizing = true;
                t.fontSizeMin = 10; t.fontSizeMax = 18;
                t.alignment = al;
                t.margin = new Vector4(4, 0, 4, 0);
            }
            // anchored at the top corner, the way a row is laid out
            RectTransform rt = o.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0, 1); rt.anchorMax = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            Size(o, w, h);
            return b;
        }

        // A row in the weapon list, and the whole of it presses, not just
        // the icon or the name.
        static Button ListRow(Transform p, UnityAction act) {
            // The row's own Image is fully transparent but still takes raycasts, so a press
            // anywhere on the row reaches the Button.
            GameObject o = Go("row", p);
            Image rowImg = o.AddComponent<Image>();
            rowImg.color = new Color(1, 1, 1, 0f);
            var b = o.AddComponent<Button>();
            b.targetGraphic = rowImg;
            b.onClick.AddListener(act);
            ColorBlock cb = b.colors;
            cb.normalColor = Color.white;
            cb.highlightedColor = new Color(1f, 1f, 1f, 1f);
            cb.pressedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            cb.disabledColor = Color.white;
            cb.colorMultiplier = 1f;
            b.colors = cb;
            b.transition = Selectable.Transition.ColorTint;
            // the selection highlight, off until the row is the one picked
            GameObject hl = Go("sel", o.transform);
            Image hli = hl.AddComponent<Image>();
            hli.color = RowOn;
            hli.raycastTarget = false;
            hli.enabled = false;
            RectTransform hlr = hl.GetComponent<RectTransform>();
            hlr.anchorMin = Vector2.zero; hlr.anchorMax = Vector2.one;
            hlr.offsetMin = Vector2.zero; hlr.offsetMax = Vector2.zero;

            GameObject io = Go("icon", o.transform);
            Image ico = io.AddComponent<Image>();
            ico.raycastTarget = false;
            ico.preserveAspect = true;
            RectTransform irt = io.GetComponent<RectTransform>();
            irt.anchorMin = new Vector2(0, 0.5f); irt.anchorMax = new Vector2(0, 0.5f);
            irt.pivot = new Vector2(0, 0.5f);
            irt.sizeDelta = new Vector2(30, 30);
            irt.anchoredPosition = new Vector2(4, 0);

            // The text is inset 40 on the left to clear the 30-wide icon placed at x 4. ListRow
            // does not add it to a list. Build finds it with TextOf, the row's only TMP_Text.
            GameObject to = Go("txt", o.transform);
            var t = to.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = 17f;
            t.alignment = TextAlignmentOptions.Left;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.overflowMode = TextOverflowModes.Ellipsis;
            t.color = new Color(.9f, .88f, .84f, 1f);
            RectTransform trt = to.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(40, 0); trt.offsetMax = new Vector2(-4, 0);
            // Each call appends exactly one entry to each list, which keeps listIcon and listSel
            // parallel with the rows.
            listIcon.Add(ico);
            listSel.Add(hli);
            // a fixed height per row
            Size(o, -1, 36f);
            return b;
        }

        // A plain slider, a dark bar with a gold fill and a gold handle.
        // Unity gives a Slider made in code nothing at all to look at.
        static Slider MakeSlider(Transform p, float w, float h, UnityAction<float> onChange) {
            // The slider is built from child rects. The bar and the fill area are inset 6 on each
            // side and 6 high, centred vertically.
            GameObject go = Go("slider", p);
            Size(go, w, h);

            // a clear ground to take the drag anywhere on the bar, not
            // just on the handle
            Image groundImg = go.AddComponent<Image>();
            groundImg.color = new Color(0f, 0f, 0f, 0f);
            groundImg.raycastTarget = true;

            GameObject bg = Go("bg", go.transform);
            Image bgImg = bg.AddComponent<Image>();
            bgImg.color = new Color(.07f, .05f, .04f, 1f);
            bgImg.raycastTarget = false;
            RectTransform bgr = bg.GetComponent<RectTransform>();
            bgr.anchorMin = new Vector2(0, 0.5f);
            bgr.anchorMax = new Vector2(1, 0.5f);
            bgr.pivot = new Vector2(0.5f, 0.5f);
            bgr.offsetMin = new Vector2(6, -3); bgr.offsetMax = new Vector2(-6, 3);

            GameObject fa = Go("fillArea", go.transform);
            RectTransform far = fa.GetComponent<RectTransform>();
            far.anchorMin = new Vector2(0, 0.5f);
            far.anchorMax = new Vector2(1, 0.5f);
            far.pivot = new Vector2(0.5f, 0.5f);
            far.offsetMin = new Vector2(6, -3); far.offsetMax = new Vector2(-6, 3);
            GameObject f = Go("fill", fa.transform);
            Image fillImg = f.AddComponent<Image>();
            fillImg.color = new Color(.8f, .52f, .14f, 1f);
            fillImg.raycastTarget = false;
            RectTransform fr = f.GetComponent<RectTransform>();
            // Anchored at zero width. The Slider itself moves the fill's right anchor to the
            // current normalised value.
            fr.anchorMin = Vector2.zero; fr.anchorMax = new Vector2(0, 1);
            fr.pivot = new Vector2(0.5f, 0.5f);
            fr.sizeDelta = Vector2.zero; fr.anchoredPosition = Vector2.zero;

            // the handle's area spans the full bar
            GameObject ha = Go("handleArea", go.transform);
            RectTransform har = ha.GetComponent<RectTransform>();
            har.anchorMin = Vector2.zero; har.anchorMax = Vector2.one;
            har.pivot = new Vector2(0.5f, 0.5f);
            har.offsetMin = new Vector2(6, 1); har.offsetMax = new Vector2(-6, -1);
            GameObject hd = Go("handle", ha.transform);
            Image handleImg = hd.AddComponent<Image>();
            handleImg.color = new Color(1f, .85f, .5f, 1f);
            handleImg.raycastTarget = false;            // the ground does that
            RectTransform hr = hd.GetComponent<RectTransform>();
            // Unity moves the handle's anchors to the value, and the 12-wide sizeDelta keeps it a
            // fixed width around that point.
            hr.anchorMin = Vector2.zero; hr.anchorMax = new Vector2(0, 1);
            hr.pivot = new Vector2(0.5f, 0.5f);
            hr.sizeDelta = new Vector2(12, 0); hr.anchoredPosition = Vector2.zero;

            Slider s = go.AddComponent<Slider>();
            s.direction = Slider.Direction.LeftToRight;
            s.wholeNumbers = false;
            s.fillRect = fr;
            s.handleRect = hr;
            s.targetGraphic = handleImg;
            Navigation nav = s.navigation;
            // With navigation off, keyboard or pad focus cannot move the slider by accident.
            nav.mode = Navigation.Mode.None;
            s.navigation = nav;
            s.onValueChanged.AddListener(onChange);
            return s;
        }

        /// <summary>
        /// Includes inactive children and returns the first TMP_Text found.
        /// </summary>
        static TMP_Text TextOf(Button b) { return b.GetComponentInChildren<TMP_Text>(true); }

        /// <summary>
        /// Builds the tab and panel on the first call where the game's Upgrade tab, recipe
        /// description and craft button all exist. Otherwise it returns with panel still null, so
        /// the next OnUpdatePanel tries again.
        /// </summary>
        static void Build(InventoryGui g) {
            if (panel != null) return;
            Button src = g.m_tabUpgrade;
            if (src == null || g.m_recipeDecription == null || g.m_craftButton == null) return;
            // Font and gui are set first, because Label and GBtn read them while the rest is
            // built.
            font = g.m_recipeDecription.font;
            gui = g;
            // a copy of the game's own Upgrade tab, so it sits with the others
            GameObject dup = UnityEngine.Object.Instantiate(src.gameObject, src.transform.parent, false);
            dup.name = "FoapTabCustomize";
            tab = dup.GetComponent<Button>();
            // the copy also carries the Upgrade tab's onClick, so it is
            // replaced with one of its own
            tab.onClick = new Button.ButtonClickedEvent();
            tab.onClick.AddListener(OnTab);
            tab.interactable = true;
            foreach (var c in dup.GetComponentsInChildren<TMP_Text>(true)) c.text = "Customize";
            // with no layout group on the tabs, it is placed beside the original
            if (tab.transform.parent.GetComponent<LayoutGroup>() == null) {
                RectTransform r = dup.GetComponent<RectTransform>();
                RectTransform rr = src.GetComponent<RectTransform>();
                // The copy is placed one tab width plus 4 to the right of the Upgrade tab, in the
                // same parent space.
                r.anchoredPosition = rr.anchoredPosition + new Vector2(rr.rect.width + 4, 0);
            }

            // Parented beside the recipe description, so Fit can measure the crafting controls in
            // this same parent space.
            panel = Go("FoapCustomizePanel", g.m_recipeDecription.transform.parent);
            // taken out of the crafting panel's own layout, Fit places it
            panel.AddComponent<LayoutElement>().ignoreLayout = true;
            Image img = panel.AddComponent<Image>();
            img.color = Panel;
            // clicks stop at the panel and do not reach what is under it
            img.raycastTarget = true;

            // the panel is laid out as a HORIZONTAL group so the list
            // and the controls sit beside each other across it, and
            // each of the two is a vertical one inside
            var hg = panel.AddComponent<HorizontalLayoutGroup>();
            // The panel is padded only on the right, so the list runs flush to the panel's left
            // edge.
            hg.padding = new RectOffset(0, 6, 0, 0);
            hg.spacing = 8f;
            hg.childControlWidth = true; hg.childControlHeight = true;
            hg.childForceExpandWidth = false; hg.childForceExpandHeight = true;

            // The list is the same idea as the game's recipe list but
            // filled from what you carry.
            GameObject list = Go("list", panel.transform);
            Size(list, -1f, -1f);
            LayoutElement ll = list.GetComponent<LayoutElement>();
            // Both columns prefer width 0, so the whole width is shared out by flexible weight, 2
            // to 3. For example, a 600-wide panel, less 6 padding and 8 spacing, leaves 586: about
            // 234 for the list and 352 for the controls.
            ll.flexibleWidth = 2f;
            ll.minWidth = 0f;
            ll.preferredWidth = 0f;
            Image lbg = list.AddComponent<Image>();
            lbg.color = ListBg;
            var ls = list.AddComponent<VerticalLayoutGroup>();
            ls.padding = new RectOffset(6, 6, 6, 6);
            ls.spacing = 2f;
            ls.childControlWidth = true; ls.childControlHeight = true;
            ls.childForceExpandWidth = true; ls.childForceExpandHeight = false;
            Label(list.transform, "Weapons made at this station", 14f,
                TextAlignmentOptions.Left, 22f);
            // k is a fresh copy per pass, so each row's lambda keeps its own index and not the
            // final value of i.
            for (int i = 0; i < MaxList; i++) {
                int k = i;
                Button rb = ListRow(list.transform, () => PickItem(k));
                listB.Add(rb);
                listTxt.Add(TextOf(rb));
                listBtn.Add(rb.gameObject);
            }

            GameObject right = Go("right", panel.transform);
            rightCol = right;
            LayoutElement rl = right.AddComponent<LayoutElement>();
            rl.flexibleWidth = 3f;
            rl.minWidth = 0f;
            rl.preferredWidth = 0f;
            var vg = right.AddComponent<VerticalLayoutGroup>();
            vg.padding = new RectOffset(4, 4, 6, 4);
            vg.spacing = 4f;
            vg.childControlWidth = true; vg.childControlHeight = true;
            vg.childForceExpandWidth = true; vg.childForceExpandHeight = false;

            title = Label(right.transform, "Customize glow", 20f, TextAlignmentOptions.Left, 26f);
            // A fixed height of 34 holds about two lines. Longer text ends in an ellipsis rather
            // than pushing the controls down.
            info = Label(right.transform, "", 13f, TextAlignmentOptions.TopLeft, 34f);
            info.overflowMode = TextOverflowModes.Ellipsis;

            // Holds every control. Refresh hides it while the selected weapon cannot be
            // customized, and leaves the title and info showing.
            body = Go("body", right.transform);
            var bv = body.AddComponent<VerticalLayoutGroup>();
            bv.spacing = 4f;
            bv.childControlWidth = true; bv.childControlHeight = true;
            bv.childForceExpandWidth = true; bv.childForceExpandHeight = false;
            Size(body, -1f, -1f);
            // nothing in it can widen the panel
            body.GetComponent<LayoutElement>().minWidth = 0f;

            // --- Colour ---------------------------------------------------
            colourInfo = Label(body.transform, "Colour", 15f, TextAlignmentOptions.Left, 18f);
            colourInfo.enableWordWrapping = false;
            colourInfo.overflowMode = TextOverflowModes.Ellipsis;
            GameObject presetRow = Row(body.transform, 22f, 3f);
            // the standard glow first and then each preset
            Button(presetRow.transform, "Std", Btn, 34f, 22f, () => PickPreset(-1), out standardImg, out standardMark);
            for (int i = 0; i < GlowRules.PresetNames.Length; i++) {
                int k = i;
                Button(presetRow.transform, "", GlowRules.PresetColours[i], 22f, 22f, () => PickPreset(k),
                    out Image im, out TMP_Text t);
                presetImg.Add(im); presetMark.Add(t);
            }
            standardImg.transform.SetAsFirstSibling();

            // full colour, hue then shading
            GameObject hueRow = Row(body.transform, 18f, 1f);
            // Hue i is i/18 of the wheel. For example, i 6 gives 0.333, which is green. These
            // swatch colours are redrawn by Refresh against the current shade.
            for (int i = 0; i < Hues; i++) {
                int k = i;
                Button(hueRow.transform, "", Color.HSVToRGB(i / (float)Hues, 0.9f, 1f), 15f, 18f, () => PickHue(k),
                    out Image im, out TMP_Text t);
                hueImg.Add(im); hueMark.Add(t);
            }
            GameObject shadeRow = Row(body.transform, 18f, 2f);
            for (int i = 0; i < ShadeSat.Length; i++) {
                int k = i;
                Button(shadeRow.transform, "", Color.white, 40f, 18f, () => PickShade(k), out Image im, out TMP_Text t);
                shadeImg.Add(im); shadeMark.Add(t);
            }

            // --- Strength and size ----------------------------------------
            Head(body.transform, "Strength", out strengthText);
            // Drags are ignored while Refresh is setting the slider.
            strengthSl = MakeSlider(body.transform, -1f, 18f, (float v) => { if (!setting) StrengthTo(v); });
            // With placement UI off, none of the placement controls are made. placeHint stays null
            // and the anchor and fine lists stay empty, and Refresh allows for both.
            if (GlowRules.PlacementUi) {
                placeInfo = Head(body.transform, "Where it glows", out placeHint);
                GameObject pr = Row(body.transform, 26f, 4f);
                for (int i = 0; i < GlowRules.AnchorNames.Length; i++) {
                    int k = i;
                    // The anchor buttons are copies of the game tab, so they share its look,
                    // including the greyed non-interactable state Refresh uses for the current
                    // anchor.
                    Button b = GBtn(pr.transform, GlowRules.AnchorNames[i], 68f, 26f, () => Anchor(k));
                    anchorBtn.Add(b);
                    anchorTxt.Add(TextOf(b));
                }
            }
            Head(body.transform, "Size", out sizeText);
            sizeSl = MakeSlider(body.transform, -1f, 18f, (float v) => { if (!setting) SizeTo(v); });
            if (GlowRules.PlacementUi) {
                TMP_Text fineInfo;
                Head(body.transform, "Fine position", out fineInfo);
                // Offsets are stored per anchor: Fine and Refresh read and write them for s.Anchor
                // only.
                fineInfo.text = "<size=12>saved per point</size>";
                string[] axisNames = new string[] { "Along", "Side", "Up" };
                for (int a = 0; a < 3; a++) {
                    int k = a;
                    GameObject fineRow = Row(body.transform, 24f, 4f);
                    Label(fineRow.transform, axisNames[a], 14f, TextAlignmentOptions.Left, 24f, 54f);
                    fineMinus.Add(GBtn(fineRow.transform, "-", 36f, 24f, () => Fine(k, -1)));
                    fineText.Add(Label(fineRow.transform, "", 14f, TextAlignmentOptions.Center, 24f, 76f));
                    finePlus.Add(GBtn(fineRow.transform, "+", 36f, 24f, () => Fine(k, 1)));
                }
            }
            resetB = GBtn(Row(body.transform, 26f, 4f).transform, "Reset to standard",
                170f, 26f, Reset);

            // The GlowUiTick component is added once to the InventoryGui's object.
            if (g.GetComponent<GlowUiTick>() == null) g.gameObject.AddComponent<GlowUiTick>();
            // The panel stays hidden until the tab is pressed.
            panel.SetActive(false);
            Plugin.Log.LogInfo("Customize tab built");
        }

        // The panel is fitted over the recipe list, icon, description,
        // craft button and recipe name, the rect that holds all of them,
        // measured in the panel's parent. What was measured is logged once.
        static void Fit(InventoryGui g) {
            // Fit needs a built panel and a RectTransform parent, and does nothing otherwise.
            if (panel == null) return;
            var parent = panel.transform.parent as RectTransform;
            if (parent == null) return;

            // The four corners of each measured rect are collected in the parent's local space,
            // and their bounds become the panel.
            var c = new List<Vector3>();
            Vector3[] wc = new Vector3[4];
            RectTransform list = null;
            if (g.m_recipeListRoot != null) {
                // the list's root is scrolled content, so the viewport
                // it is shown in is measured instead
                var sr = g.m_recipeListRoot.GetComponentInParent<ScrollRect>();
                if (sr != null) {
                    list = sr.viewport != null ? sr.viewport : sr.GetComponent<RectTransform>();
                } else {
                    list = g.m_recipeListRoot;
                }
            }
            RectTransform[] items = new RectTransform[] {
                list,
                g.m_recipeIcon != null ? g.m_recipeIcon.rectTransform : null,
                g.m_recipeDecription.rectTransform,
                g.m_craftButton.GetComponent<RectTransform>(),
                g.m_recipeName != null ? g.m_recipeName.rectTransform : null
            };
            foreach (RectTransform r in items) {
                if (r == null) continue;
                // World corners are converted into the parent's space, so every rect is compared
                // in one coordinate system whatever its own parent or scale.
                r.GetWorldCorners(wc);
                for (int i = 0; i < 4; i++) c.Add(parent.InverseTransformPoint(wc[i]));
                if (Cfg.LogDetails.Value && !fitLogged) {
                    Plugin.Log.LogInfo("Customize fit: " + r.name + " " +
                        parent.InverseTransformPoint(wc[0]) + " .. " + parent.InverseTransformPoint(wc[2]));
                }
            }
            // Set on the first pass even with detailed logging off, so turning logging on later
            // logs no fit.
            fitLogged = true;
            if (c.Count == 0) return;
            // Builds the bounding box of all the collected corners.
            float l = float.MaxValue, b = float.MaxValue, ri = float.MinValue, t = float.MinValue;
            foreach (Vector3 v in c) {
                l = Math.Min(l, v.x); b = Math.Min(b, v.y);
                ri = Math.Max(ri, v.x); t = Math.Max(t, v.y);
            }
            RectTransform fr = panel.GetComponent<RectTransform>();
            // With centred anchors and pivot, anchoredPosition is an offset from the parent rect's
            // centre. For example, bounds x -300..100 and y -200..200 give a size of 400 x 400 and
            // a centre of (-100, 0). With a parent centre of (50, 0) the result is (-150, 0).
            fr.pivot = fr.anchorMax = fr.anchorMin = new Vector2(0.5f, 0.5f);
            fr.sizeDelta = new Vector2(ri - l, t - b);
            Vector2 ctr = new Vector2((l + ri) * 0.5f, (b + t) * 0.5f);
            fr.anchoredPosition = ctr - parent.rect.center;
        }

        public static bool InCustom { get { return custom; } }

        static ItemDrop.ItemData Item() {
            return sel;
        }

        /// <summary>
        /// The glowing weapons in the inventory whose recipe is made at the
        /// station the player is at, up to MaxList of them.
        /// </summary>
        static void CollectItems() {
            // The list is rebuilt from scratch on every call. Without a player, a current crafting
            // station or ObjectDB it stays empty and returns before the selection check.
            listItems.Clear();
            Player p = Player.m_localPlayer;
            CraftingStation cs = p != null ? p.GetCurrentCraftingStation() : null;
            ObjectDB odb = ObjectDB.instance;
            if (cs == null || odb == null) return;
            foreach (ItemDrop.ItemData it in p.GetInventory().GetAllItems()) {
                if (it == null || it.m_shared == null) continue;
                if (!GlowStore.Eligible(it)) continue;
                Recipe rec = null;
                // The recipe used is the first one whose output has the same shared name and that
                // names a station. Only that recipe's station is compared with the one the player
                // is at.
                foreach (Recipe r in odb.m_recipes) {
                    if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == it.m_shared.m_name
                        && r.m_craftingStation != null) { rec = r; break; }
                }
                if (rec == null || rec.m_craftingStation.m_name != cs.m_name) continue;
                listItems.Add(it);
                if (listItems.Count >= MaxList) break;
            }
            // a selection that has gone is the first that is left, or none
            if (sel == null || !listItems.Contains(sel)) sel = listItems.Count > 0 ? listItems[0] : null;
        }

        /// <summary>
        /// The index comes from the row. A row whose item has gone since the last rescan does
        /// nothing.
        /// </summary>
        static void PickItem(int i) {
            if (i < 0 || i >= listItems.Count) return;
            sel = listItems[i];
            dirty = true;
        }

        static void RefreshList() {
            CollectItems();
            // Rows past the number of items are hidden. Shown rows get a name, level, highlight
            // and icon.
            for (int i = 0; i < listBtn.Count; i++) {
                bool on = i < listItems.Count;
                listBtn[i].SetActive(on);
                if (!on) continue;
                ItemDrop.ItemData it = listItems[i];
                string nm = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
                listTxt[i].text = nm + "  <size=12>(level " + it.m_quality.ToString() + ")</size>";
                // Compared by reference as object, so only the selected instance is highlighted
                // even when two carried items are alike.
                listSel[i].enabled = (object)it == (object)sel;
                listTxt[i].color = (object)it == (object)sel ? new Color(1f, .78f, .3f, 1f) : new Color(.9f, .88f, .84f, 1f);
                Sprite sp = null;
                // If getting the icon fails, the row still shows with its icon hidden.
                try { sp = it.GetIcon(); } catch { }
                listIcon[i].sprite = sp;
                listIcon[i].enabled = sp != null;
            }
        }

        /// <summary>
        /// Opens the panel. It clears sel so CollectItems selects the first listed weapon, and it
        /// zeroes nextList so the list is scanned straight away.
        /// </summary>
        static void OnTab() {
            InventoryGui g = InventoryGui.instance;
            if (g == null) return;
            custom = true;
            tab.interactable = false;                 // sunk, the way a selected tab stays
            // every visit opens with the first weapon selected, never the
            // last one picked
            dirty = true;
            nextList = 0f;
            sel = null;
            Fit(g);                                    // before it shows at all
            panel.SetActive(true);
            panel.transform.SetAsLastSibling();        // above the art behind
            OnUpdatePanel(g);                          // now, not a frame late
        }

        // Hides or shows the game's Repair button through a CanvasGroup,
        // which is added the first time it is hidden.
        static void HideRepair(bool hide) {
            try {
                InventoryGui g = InventoryGui.instance;
                if (g == null || g.m_repairButton == null) return;
                CanvasGroup cg = g.m_repairButton.GetComponent<CanvasGroup>();
                if (cg == null) {
                    if (!hide) return;
                    cg = g.m_repairButton.gameObject.AddComponent<CanvasGroup>();
                }
                cg.alpha = hide ? 0f : 1f;
                cg.blocksRaycasts = !hide;
                cg.interactable = !hide;
            } catch { }
        }

        // The tab is left: the window goes and the tab can be pressed again
        public static void EndCustom() {
            // The null checks let it run before Build has made the tab or panel.
            custom = false;
            if (tab != null) tab.interactable = true;
            if (panel != null) panel.SetActive(false);
        }

        // Every change goes through here, and is logged with what it
        // committed when detailed logging is on.
        static void Commit(GlowSettings s) {
            // The click is logged even when it ends up saving nothing, with "(not eligible)" added
            // when the item cannot take a glow.
            ItemDrop.ItemData it = Item();
            if (Cfg.LogDetails.Value) Plugin.Log.LogInfo("Customize click: " + (it != null ? it.m_shared.m_name : "no item") + " -> " + s.Serialize() + (it != null && !GlowStore.Eligible(it) ? " (not eligible)" : ""));
            if (it == null || !GlowStore.Eligible(it)) return;
            // only what is unlocked at the item's progress is kept
            s = GlowRules.Validate(s, GlowStore.ProgressOf(it));
            GlowStore.Save(it, s);
            // Nothing is redrawn here. The next OnUpdatePanel sees dirty and calls Refresh.
            dirty = true;
        }

        /// <summary>
        /// Index -1 is the Std button. It only clears HasColour and leaves R, G and B as saved. A
        /// preset beyond the number open at the item's progress is ignored without saving.
        /// </summary>
        static void PickPreset(int i) {
            ItemDrop.ItemData it = Item();
            if (it == null) return;
            GlowSettings s = GlowStore.Load(it);
            float pr = GlowStore.ProgressOf(it);
            if (i < 0) {
                s.HasColour = false;
            } else {
                if (i >= GlowRules.PresetsOpen(pr)) return;
                Color32 c = GlowRules.PresetColours[i];
                s.HasColour = true;
                s.R = c.r; s.G = c.g; s.B = c.b;
            }
            Commit(s);
        }

        /// <summary>
        /// The current hue and shade as a colour. For example, hue 0 and shade 5 is HSV (0, 1,
        /// 0.5): red at half brightness.
        /// </summary>
        static Color32 Shaded() {
            return Color.HSVToRGB(hue / (float)Hues, ShadeSat[shade], ShadeVal[shade]);
        }

        /// <summary>
        /// Does nothing until full colour is unlocked. Otherwise it replaces the saved colour with
        /// Shaded.
        /// </summary>
        static void ApplyFull() {
            ItemDrop.ItemData it = Item();
            if (it == null || !GlowRules.FullColourOpen(GlowStore.ProgressOf(it))) return;
            GlowSettings s = GlowStore.Load(it);
            Color32 c = Shaded();
            s.HasColour = true;
            s.R = c.r; s.G = c.g; s.B = c.b;
            Commit(s);
        }

        /// <summary>
        /// The index is stored before ApplyFull, so it sticks even when ApplyFull saves nothing. It
        /// is drawn at the next Refresh.
        /// </summary>
        static void PickHue(int i) { hue = i; ApplyFull(); }
        static void PickShade(int i) { shade = i; ApplyFull(); }

        // A drag is rounded to steps of 0.05, and a value that does not
        // change the saved one is not committed.
        static void StrengthTo(float v) {
            ItemDrop.ItemData it = Item();
            if (it == null) return;
            float pr = GlowStore.ProgressOf(it);
            if (!GlowRules.StrengthOpen(pr)) return;
            GlowSettings s = GlowStore.Load(it);
            float nv = (float)Math.Round(Mathf.Clamp(v, GlowRules.StrengthMin(), GlowRules.StrengthCap(pr)) * 20f) / 20f;
            if (Math.Abs(nv - s.Strength) < 0.001f) return;
            s.Strength = nv;
            Commit(s);
        }

        static void SizeTo(float v) {
            ItemDrop.ItemData it = Item();
            if (it == null) return;
            float pr = GlowStore.ProgressOf(it);
            if (!GlowRules.SizeOpen(pr)) return;
            GlowSettings s = GlowStore.Load(it);
            float nv = (float)Math.Round(Mathf.Clamp(v, GlowSettings.SizeMin, GlowRules.SizeCap(pr)) * 20f) / 20f;
            // A saved size of 0 or less counts as 1, so dragging to 1.00 from an unset size does
            // not commit.
            if (Math.Abs(nv - (s.Size <= 0 ? 1f : s.Size)) < 0.001f) return;
            s.Size = nv;
            Commit(s);
        }

        static void Anchor(int i) {
            ItemDrop.ItemData it = Item();
            if (it == null || !GlowRules.PlacementOpen(GlowStore.ProgressOf(it))) return;
            GlowSettings s = GlowStore.Load(it);
            // Only the anchor changes. The offsets kept for each anchor stay as they were.
            s.Anchor = i;
            Commit(s);
        }

        // axis: 0 along, 1 to the side, 2 up.
        // Each step is shown as 5 cm.
        static void Fine(int axis, int d) {
            ItemDrop.ItemData it = Item();
            if (it == null || !GlowRules.PlacementOpen(GlowStore.ProgressOf(it))) return;
            GlowSettings s = GlowStore.Load(it);
            s.SetOff(s.Anchor, axis, s.GetOff(s.Anchor, axis) + d);
            Commit(s);
        }

        /// <summary>
        /// Saves the standard settings directly, without Commit, so nothing is validated or logged.
        /// It also leaves the hue and shade choice as it was.
        /// </summary>
        static void Reset() {
            ItemDrop.ItemData it = Item();
            if (it != null) {
                GlowStore.Save(it, GlowSettings.Standard);
                dirty = true;
            }
        }

        /// <summary>
        /// Writes the "●" or clears it. The text is the button's stretched label.
        /// </summary>
        static void Mark(TMP_Text t, bool on) { t.text = on ? "●" : ""; }

        // Rebuilds the list and shows the selected weapon's glow, or why
        // it cannot be customized.
        static void Refresh() {
            RefreshList();
            ItemDrop.ItemData it = Item();
            shown = it;
            shownQuality = it != null ? it.m_quality : -1;
            dirty = false;

            if (it == null) {
                title.text = "Customize glow";
                info.text = "No weapon you carry was made at this kind of crafting station, or it has no glow to customize.";
                body.SetActive(false);
                return;
            }
            string nm = Localization.instance != null ? Localization.instance.Localize(it.m_shared.m_name) : it.m_shared.m_name;
            title.text = nm;

            // glow
            if (!GlowStore.Eligible(it)) {
                // Fist weapons get their own message when fist glow is unavailable or switched off
                // in the config.
                bool fist = GlowStore.IsFist(it.m_shared) && (!GlowStore.FistAvailable || !Cfg.FistGlow.Value);
                info.text = Plan.Get(it) == null || Plan.Get(it).Kind != ItemKind.Weapon
                    ? "Only weapons that glow can be customized."
                    : fist ? "Fist weapon glow is switched off."
                        : "This weapon has no glow to customize.";
                body.SetActive(false);
                return;
            }
            float pr = GlowStore.ProgressOf(it);
            if (pr <= 0f) {
                info.text = "Refine this weapon first. The glow starts at its first refined level.";
                body.SetActive(false);
                return;
            }
            body.SetActive(true);
            // The saved settings are validated before they are drawn, so values above what is
            // unlocked show as their allowed value.
            GlowSettings s = GlowRules.Validate(GlowStore.Load(it), pr);
            int open = GlowRules.PresetsOpen(pr);
            bool full = GlowRules.FullColourOpen(pr);
            bool strOpen = GlowRules.StrengthOpen(pr);
            bool placeOpen = GlowRules.PlacementOpen(pr);

            info.text = "Progress " + Mathf.RoundToInt(pr * 100f)
                + "%  (level " + it.m_quality + " of " + Plan.Cap(it) + "). Free to change.\n"
                + "<size=11>Saved: " + (s.IsStandard ? "standard glow" : s.Serialize()) + "</size>";
            colourInfo.text = "Colour  <size=12>"
                + (full ? "all colours unlocked"
                    : (open > 0 ? open + " of " + GlowRules.PresetNames.Length + " presets, all at " + Cfg.GlowFullColourUnlock.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%"
                        : "presets at " + Cfg.GlowPresetsFirstAt.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%")) + "</size>";

            Mark(standardMark, !s.HasColour);
            standardImg.color = Btn;
            for (int i = 0; i < presetImg.Count; i++) {
                bool unlocked = i < open || full;
                // A preset is marked only when the saved colour matches it exactly in R, G and B.
                bool set = s.HasColour && GlowRules.PresetColours[i].r == s.R
                    && GlowRules.PresetColours[i].g == s.G && GlowRules.PresetColours[i].b == s.B;
                Color c = GlowRules.PresetColours[i];
                presetImg[i].color = unlocked ? c : Color.Lerp(c, Dim, 0.8f);
                Mark(presetMark[i], set);
                presetMark[i].color = Color.black;
            }
            Color32 now = Shaded();
            for (int i = 0; i < hueImg.Count; i++) {
                // With the white shade (saturation 0) every hue swatch would draw white, so 0.9 is
                // used instead to keep the row readable. The same guard applies to value.
                float sat = ShadeSat[shade] < .2f ? .9f : ShadeSat[shade];
                float val = ShadeVal[shade] < .2f ? 1f : ShadeVal[shade];
                Color c = Color.HSVToRGB(i / (float)Hues, sat, val);
                hueImg[i].color = full ? c : Color.Lerp(c, Dim, 0.8f);
                // A hue is marked only when the saved colour is exactly the current hue and shade.
                // After a preset or a reset, no hue shows a mark.
                Mark(hueMark[i], full && s.HasColour && hue == i && now.r == s.R && now.g == s.G && now.b == s.B);
                hueMark[i].color = Color.black;
            }
            for (int i = 0; i < shadeImg.Count; i++) {
                Color c = Color.HSVToRGB(hue / (float)Hues, ShadeSat[i], ShadeVal[i]);
                shadeImg[i].color = full ? c : Color.Lerp(c, Dim, 0.8f);
                Mark(shadeMark[i], full && i == shade && s.HasColour);
                shadeMark[i].color = Color.black;
            }

            // strength
            float maxS = GlowRules.StrengthCap(pr);
            setting = true;
            strengthSl.minValue = GlowRules.StrengthMin();
            // set the range before the value, or the value is taken against
            // the old one and shows it rather than what was asked
            strengthSl.maxValue = Math.Max(maxS, GlowRules.StrengthMin() + 0.05f);
            strengthSl.SetValueWithoutNotify(s.Strength);
            strengthSl.interactable = strOpen;
            float maxSize = GlowRules.SizeCap(pr);
            bool sizeOpen = GlowRules.SizeOpen(pr);
            sizeSl.minValue = GlowSettings.SizeMin;
            // The size range is kept up to at least 0.3 for the same reason.
            sizeSl.maxValue = Math.Max(maxSize, 0.3f);
            sizeSl.SetValueWithoutNotify(s.Size <= 0 ? 1f : s.Size);
            sizeSl.interactable = sizeOpen;
            setting = false;
            strengthText.text = strOpen
                ? "x" + s.Strength.ToString("0.00", CultureInfo.InvariantCulture) + "  <size=12>max x" + maxS.ToString("0.00", CultureInfo.InvariantCulture) + "</size>"
                : "unlocks at " + Cfg.GlowStrengthUnlock.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            sizeText.text = sizeOpen
                ? "x" + (s.Size <= 0 ? 1f : s.Size).ToString("0.00", CultureInfo.InvariantCulture) + "  <size=12>max x" + maxSize.ToString("0.00", CultureInfo.InvariantCulture) + "</size>"
                : "unlocks at " + Cfg.GlowSizeUnlock.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%";

            // placement. Every control is still laid out while it is locked,
            // only dimmed, so the panel is the same height either way
            Color offC = new Color(1f, 1f, 1f, 0.35f);
            Color onC = Color.white;
            if (placeHint != null)
                placeHint.text = placeOpen ? "" : "unlocks at " + Cfg.GlowPlacementUnlock.Value.ToString("0.#", CultureInfo.InvariantCulture) + "%";
            for (int a = 0; a < fineText.Count; a++) {
                int o = s.GetOff(s.Anchor, a);
                fineText[a].text = placeOpen
                    ? (o == 0 ? "0" : (o * 5).ToString("+0;-0", CultureInfo.InvariantCulture)) + " cm"
                    : "";
                TextOf(fineMinus[a]).color = placeOpen ? onC : offC;
                TextOf(finePlus[a]).color = placeOpen ? onC : offC;
            }
            for (int i = 0; i < anchorBtn.Count; i++) {
                // The current anchor's button is made non-interactable so it looks pressed, like
                // the selected tab. Anchor 0's text stays fully lit even while placement is
                // locked.
                anchorBtn[i].interactable = i != s.Anchor;
                anchorTxt[i].color = placeOpen || i == 0 ? onC : offC;
            }
            LogLayout();
        }

        // The panel's size, the right column's, and the widest row in the
        // body against what the layout wants, logged once.
        static void LogLayout() {
            // Runs once, only with detailed logging on and the panel actually visible, because an
            // inactive panel has no laid-out sizes to report.
            if (layoutLogged || !Cfg.LogDetails.Value || panel == null || rightCol == null || !panel.activeInHierarchy) return;
            layoutLogged = true;
            try {
                var self = panel.GetComponent<RectTransform>();
                var col = rightCol.GetComponent<RectTransform>();
                // Forces the layout to rebuild first, so the rects read below reflect the content
                // just set, not the previous frame's layout.
                LayoutRebuilder.ForceRebuildLayoutImmediate(self);
                float maxW = 0f;
                string widest = "";
                foreach (Transform ch in body.transform) {
                    float w = LayoutUtility.GetPreferredWidth(ch as RectTransform);
                    if (w > maxW) { maxW = w; widest = ch.name + " #" + ch.GetSiblingIndex(); }
                }
                Plugin.Log.LogInfo("Customize layout: panel " + self.rect.width.ToString("0") + " x " + self.rect.height.ToString("0")
                    + ", right column " + col.rect.width.ToString("0") + " x " + col.rect.height.ToString("0")
                    + ", content wants " + maxW.ToString("0") + " wide (" + widest + ") and " + LayoutUtility.GetPreferredHeight(col).ToString("0") + " high");
            } catch (Exception ex) { Plugin.Log.LogWarning("Customize layout log: " + ex.Message); }
        }

        /// <summary>
        /// Drives the whole UI on each call. It handles the config switch, builds the UI, shows or
        /// hides the tab, and while the panel is open it keeps crafting off, rescans the list and
        /// redraws when needed.
        /// </summary>
        internal static void OnUpdatePanel(InventoryGui g) {
            // switched off in the config: the window and the tab go
            if (!Cfg.Enabled.Value || !Cfg.CustomizeEnabled.Value || g == null || g.m_tabUpgrade == null) {
                if (panel != null) {
                    EndCustom();
                    if (tab != null) tab.gameObject.SetActive(false);
                }
                return;
            }
            Build(g);
            // Still null when Build found the game's UI incomplete.
            if (tab == null) return;

            // The tab only shows while the game's Upgrade tab does
            bool offer = g.m_tabUpgrade.gameObject.activeInHierarchy && g.m_tabUpgrade.gameObject.activeSelf;
            if (tab.gameObject.activeSelf != offer) tab.gameObject.SetActive(offer);
            if (!offer) {
                if (custom) EndCustom();
                return;
            }

            if (!custom) {
                return;
            }
            // The craft button is disabled on every update while the panel is open.
            g.m_craftButton.interactable = false;
            // Rescans at most every 0.4 s of unscaled time, so weapons picked up or dropped while
            // the panel is open show up without scanning every frame.
            if (Time.unscaledTime >= nextList) { nextList = Time.unscaledTime + 0.4f; RefreshList(); }
            ItemDrop.ItemData cur = Item();
            // Redraws on a change committed through dirty, a different selected item, or a quality
            // change of the same item.
            if (dirty || !ReferenceEquals(cur, shown) || (cur != null && cur.m_quality != shownQuality)) Refresh();

            // If the panel is found inactive while the panel mode is still on, it is fitted again
            // and shown.
            if (!panel.activeSelf) {
                Fit(g);
                panel.SetActive(true);
            }
        }
    }
}
