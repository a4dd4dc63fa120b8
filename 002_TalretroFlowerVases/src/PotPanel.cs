/*
 * Shows, over the inventory's container grid, an editing overlay for any open container that
 * carries a PotBouquet. The static Open and Close members keep one reused PotPanel under the
 * container panel. Update re-runs Refresh at most every 0.2 seconds. Refresh reads the grid's
 * private slot elements through Traverse, maps each slot to a rectangle in panel space, and lays
 * out per-row buttons beside every slot holding an enabled flower, plus shared look, mix and
 * pattern buttons under the grid. Every click does a read-modify-write on PotSettings, either
 * directly in Size and Nudge or through a Choose popup, and the popup clears the refresh timer so
 * the new values show at once.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace Talretro.FlowerVases
{
    // When a pot is open, a small panel laid over the container grid with a row per bouquet item:
    // a model selector, -/+ size buttons, a colour selector and up/down nudge arrows,
    // plus global look/mix/pattern selectors under the grid.
    internal sealed class PotPanel : MonoBehaviour
    {
        /// <summary>
        /// The one panel instance, created on the first successful Open and afterwards only shown,
        /// hidden and retargeted, never destroyed here.
        /// </summary>
        private static PotPanel _cur;
        /// <summary>
        /// Static so that every arrow button of every row shares one generated sprite and texture.
        /// </summary>
        private static Sprite _tri;     // built once, not per open

        /// <summary>
        /// Hides the panel without destroying it, so its cloned buttons are reused next time; any
        /// open popup is destroyed first so it does not reappear on reopen.
        /// </summary>
        public static void Close()
        {
            if (_cur != null) { _cur.ClosePopup(); _cur.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Any missing prerequisite, including the PotPanel config switch being off or the
        /// container lacking a PotBouquet, closes the panel instead of opening it.
        /// </summary>
        public static void Open(InventoryGui gui, Container c)
        {
            if (!Cfg.PotPanel.Value || gui == null || c == null || c.GetComponent<PotBouquet>() == null
                || gui.m_container == null || gui.m_takeAllButton == null) { Close(); return; }

            if (_cur == null)
            {
                var root = new GameObject("TalretroFlowerPanel", typeof(RectTransform));

                // inside the inventory panel so it moves, scales and hides with it.
                // It repositions over the container grid on each refresh in Update.
                root.transform.SetParent(gui.m_container, false);
                // Created only once; later opens retarget the same object, possibly at another
                // container.
                _cur = root.AddComponent<PotPanel>();
            }
            _cur.gameObject.SetActive(true);
            _cur._cont = c;
            _cur._gui = gui;
            // Zeroing the timer and calling Refresh right away means the first frame already shows
            // the new container's rows instead of waiting up to 0.2 seconds.
            _cur._next = 0;
            _cur.Refresh();
        }

        /// <summary>
        /// The container being edited; Update does nothing while it is null, which is also how a
        /// failed refresh stops the panel.
        /// </summary>
        Container _cont;
        InventoryGui _gui;
        /// <summary>
        /// Per-row button pools indexed by row; they only grow, and each refresh hides every entry
        /// before showing the first rows ones.
        /// </summary>
        readonly List<Button> _model = new List<Button>();
        readonly List<Button> _colour = new List<Button>();
        readonly List<Button> _up = new List<Button>(), _down = new List<Button>();
        readonly List<Button> _plus = new List<Button>(), _minus = new List<Button>();
        Button _look, _mix, _pat;
        const string DefaultLook = "Default";   // the no-preset option
        GameObject _popup;
        /// <summary>
        /// Unscaled time before which Update skips refreshing; setting it to 0 forces a refresh on
        /// the next frame.
        /// </summary>
        float _next;

        void Update()
        {
            if (_cont == null || _gui == null) return;
            // Unscaled time keeps the throttle running even when the game's time scale is zero.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.2f;
            // On any exception the warning is logged once and _cont is cleared, so the panel stops
            // refreshing until Open is called again.
            try { Refresh(); }
            catch (Exception e) { Plugin.Log.LogWarning("FlowerVases: pot window refresh failed: " + e.Message); _cont = null; }
        }

        /// <summary>
        /// Rebuilds layout, labels and listeners from the current inventory and PotSettings each
        /// time, so outside changes show within one throttle interval.
        /// </summary>
        void Refresh()
        {
            var inv = _cont.GetInventory();
            if (inv == null) return;

            // m_containerGrid and m_elements are read by name through Traverse, so a missing or
            // renamed field yields null and the refresh simply returns.
            var gridT = Traverse.Create(_gui).Field("m_containerGrid").GetValue<InventoryGrid>();
            var panel = _gui.m_container;
            if (gridT == null || panel == null) return;

            // Pins the root at the panel's top-left with zero size, making it the shared origin
            // for every button and popup positioned through Place.
            var root = (RectTransform)transform;
            root.anchorMax = root.anchorMin = new Vector2(0, 1);
            root.pivot = new Vector2(0, 1);
            root.sizeDelta = Vector2.zero;
            root.anchoredPosition = Vector2.zero;

            if (_look == null) _look = Make("FV_Look");
            if (_mix == null) _mix = Make("FV_Mix");
            if (_pat == null) _pat = Make("FV_Pattern");

            // After the loop, top holds the smallest panel-local y of any slot, the grid's lowest
            // edge because y grows upward, and left the smallest x.
            float top = float.MaxValue, left = float.MaxValue;
            var corners = new Vector3[4];
            var grid = new Dictionary<int, Rect>();   // grid pos -> slot rect, for the flower lookup below
            var els = Traverse.Create(gridT).Field("m_elements").GetValue<System.Collections.IList>();
            if (els == null || els.Count == 0) return;

            foreach (var el in els)
            {
                if (el == null) continue;
                var comp = el as UnityEngine.Component;
                if (comp == null) continue;
                var pos = Traverse.Create(el).Property("Position").GetValue<Vector2i>();
                var rt = comp.transform as RectTransform;
                if (rt == null) continue;
                rt.GetWorldCorners(corners);
                float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    // Corners go from world space into the container panel's local space, so the
                    // rect is independent of canvas scale.
                    var p = panel.InverseTransformPoint(corners[i]);
                    x0 = Mathf.Min(x0, p.x); x1 = Mathf.Max(x1, p.x);
                    y0 = Mathf.Min(y0, p.y); y1 = Mathf.Max(y1, p.y);
                }
                // Slots are keyed as y * 1000 + x, so slot (3, 2) becomes 2003; keys stay distinct
                // while x is below 1000, and items are looked up with the same formula.
                grid[pos.y * 1000 + pos.x] = new Rect(x0, y0, x1 - x0, y1 - y0);
                top = Mathf.Min(top, y0);
                left = Mathf.Min(left, x0);
            }
            if (grid.Count == 0) return;

            // The root is anchored at the panel's top-left with zero offset, so a child's
            // anchoredPosition is panel-local minus (xMin, yMax). This is why ox and panelTop are
            // subtracted from every position.
            float panelTop = panel.rect.yMax;   // the panel's top edge, subtracted to get positions from the top-left
            float ox = panel.rect.xMin;

            const float rowH = 26, gap = 6, nameW = 150;
            var flowers = Cfg.Flowers;
            var all = inv.GetAllItems();
            // classify once each
            int flowerStacks = 0;
            // Each stack is paired with the first enabled flower definition whose Matches accepts
            // its drop prefab name; stacks without a prefab are skipped.
            var mine = new List<KeyValuePair<ItemDrop.ItemData, int>>();   // item, its flower index
            foreach (var it in all)
            {
                var nm = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
                if (nm == null) continue;
                for (int i = 0; i < flowers.Length; i++)
                    if (flowers[i].Enabled.Value && flowers[i].Matches(nm)) { mine.Add(new KeyValuePair<ItemDrop.ItemData, int>(it, i)); flowerStacks++; break; }
            }
            // Every added pair also increments flowerStacks, so rows and flowerStacks end equal.
            bool any = flowerStacks > 0;
            int rows = mine.Count;

            while (_model.Count < rows) _model.Add(Make("FV_Model" + _model.Count));
            while (_colour.Count < rows) _colour.Add(Make("FV_Colour" + _colour.Count));
            // Plus and minus are grown together, and so are up and down, so a single count check
            // keeps each pair's indices aligned.
            while (_plus.Count < rows) { _plus.Add(Make("FV_Plus" + _plus.Count)); _minus.Add(Make("FV_Minus" + _minus.Count)); }
            // Every pooled button is hidden first, so rows beyond the current count, or rows whose
            // slot is not found, stay invisible.
            for (int i = 0; i < _plus.Count; i++) { _plus[i].gameObject.SetActive(false); _minus[i].gameObject.SetActive(false); }
            while (_up.Count < rows) { _up.Add(MakeArrow("FV_Up" + _up.Count, false)); _down.Add(MakeArrow("FV_Down" + _down.Count, true)); }
            for (int i = 0; i < _model.Count; i++) { _model[i].gameObject.SetActive(false); _colour[i].gameObject.SetActive(false); }
            for (int i = 0; i < _up.Count; i++) { _up[i].gameObject.SetActive(false); _down[i].gameObject.SetActive(false); }

            // shifted by the settings, as a whole:
            float ax = Cfg.PotPanelX.Value, ay = Cfg.PotPanelY.Value;
            // The grid's horizontal span, later used to centre the global buttons.
            float gridLeft = float.MaxValue, gridRight = float.MinValue;
            foreach (var kv in grid) { gridLeft = Mathf.Min(gridLeft, kv.Value.xMin); gridRight = Mathf.Max(gridRight, kv.Value.xMax); }
            for (int ri = 0; ri < rows; ri++)
            {
                var it = mine[ri].Key;
                var fi = mine[ri].Value;
                var fd = flowers[fi];
                Rect r;
                // An item whose grid position has no matching slot element gets no controls this
                // refresh.
                if (!grid.TryGetValue(it.m_gridPos.y * 1000 + it.m_gridPos.x, out r)) continue;

                var s = PotSettings.GetSlot(_cont, it.m_gridPos.x, it.m_gridPos.y);

                // Place takes a top edge, and rowY + rowH / 2 puts it 13 above the slot centre, so
                // a 26-high button is centred vertically on the slot.
                float rowY = r.center.y - panelTop + ay;   // each of the buttons will have its top edge at this spot
                int gx = it.m_gridPos.x, gy = it.m_gridPos.y;

                // options for model selector (left of the item), hidden when only one model exists
                if (fd.Options != null && fd.Options.Length > 1)
                {
                    var mdl = _model[ri];
                    mdl.gameObject.SetActive(true);
                    string modelCur = s.Model ?? (fd.Choice != null ? fd.Choice.Value : "");
                    // Listeners are cleared before each add; without this every 0.2-second refresh
                    // would stack another listener and one click would apply the change many
                    // times.
                    mdl.onClick.RemoveAllListeners();
                    var mLabels = new string[fd.Options.Length];
                    for (int k = 0; k < mLabels.Length; k++) mLabels[k] = fd.Options[k][0];
                    // The closure captures gx, gy and fd from this row, and it re-reads the slot
                    // when clicked so it applies to the latest stored settings.
                    mdl.onClick.AddListener(() => Choose(mdl, mLabels, modelCur, false, idx =>
                    {
                        var q = PotSettings.GetSlot(_cont, gx, gy);
                        // Picking the model that equals the configured Choice stores null, so the
                        // slot goes back to following the config value.
                        q.Model = fd.Choice != null && fd.Choice.Value == mLabels[idx] ? null : mLabels[idx];
                        PotSettings.SetSlot(_cont, gx, gy, q);
                    }));
                    // Right edge lands at xMin - 6 - 60, leaving 4 units before the minus button,
                    // which starts at xMin - 6 - 56.
                    Place(mdl, new Vector2((r.xMin - gap) - (2 * rowH + 8) - nameW - ox + ax + 0, rowY + rowH / 2), nameW, rowH);
                    SetText(mdl, modelCur);
                }
                // place the size buttons (on the left), the colour selector (on the right), and the arrows:
                var minus = _minus[ri];
                var plus = _plus[ri];
                plus.gameObject.SetActive(true);
                minus.gameObject.SetActive(true);
                minus.onClick.RemoveAllListeners(); plus.onClick.RemoveAllListeners();
                minus.onClick.AddListener(() => Size(gx, gy, -1));
                plus.onClick.AddListener(() => Size(gx, gy, +1));
                // Plus ends 6 left of the slot and minus sits 4 further left; with rowH 26, minus
                // spans xMin - 62 to xMin - 36 and plus spans xMin - 32 to xMin - 6.
                Place(plus, new Vector2(r.xMin - gap - rowH - ox + ax + 0, rowY + rowH / 2), rowH, rowH);
                Place(minus, new Vector2(r.xMin - gap - 2 * rowH - 4 - ox + ax + 0, rowY + rowH / 2), rowH, rowH);
                SetText(plus, "+"); SetText(minus, "-");
                var colr = _colour[ri];
                colr.gameObject.SetActive(true);
                string curCol = ColourName(s.Hue);
                colr.onClick.RemoveAllListeners();
                colr.onClick.AddListener(() => Choose(colr, PotSettings.ColourNames, curCol, false, idx =>
                {
                    var q = PotSettings.GetSlot(_cont, gx, gy);
                    // Index 0 stands for no colour and is stored as NaN, which ColourName reads
                    // back as the default label.
                    q.Hue = idx == 0 ? float.NaN : PotSettings.ColourHues[idx];
                    PotSettings.SetSlot(_cont, gx, gy, q);
                }));
                // Placed after the up and down arrows, which take 6 + 26 + 4 + 26 units to the
                // right of the slot, with 4 more of spacing.
                Place(colr, new Vector2(r.xMax + gap + 2 * rowH + 8 - ox + ax + 0, rowY + rowH / 2), nameW, rowH);
                SetText(colr, "Colour: " + curCol);

                var up = _up[ri];
                var down = _down[ri];
                up.gameObject.SetActive(true);
                down.gameObject.SetActive(true);
                up.onClick.RemoveAllListeners(); down.onClick.RemoveAllListeners();
                // Each arrow click moves the value by 2 units, bounded by Nudge.
                up.onClick.AddListener(() => Nudge(gx, gy, +2));
                down.onClick.AddListener(() => Nudge(gx, gy, -2));
                Place(up, new Vector2(r.xMax + gap - ox + ax + 0, rowY + rowH / 2), rowH, rowH);
                Place(down, new Vector2(r.xMax + gap + rowH + 4 - ox + ax + 0, rowY + rowH / 2), rowH, rowH);
            }

            // overall panel: the global buttons for look, mix and pattern
            float globalY = top - 8 - panelTop + ay;                  // under everything in the pot
            _look.gameObject.SetActive(any);
            // Mix only matters with at least two flower stacks, and pattern additionally needs the
            // interleaved mix.
            _mix.gameObject.SetActive(flowerStacks > 1);
            // pattern only means something in an interleaved mix, and only with more than one stem
            string mixNow = PotSettings.GetMix(_cont);
            // An empty per-container value falls back to the global MixMode setting.
            if (mixNow.Length == 0) mixNow = Cfg.MixMode.Value;
            // Any mode other than the exact grouped string counts as interleaved.
            bool interleaved = mixNow != "Grouped by kind";
            _pat.gameObject.SetActive(flowerStacks > 1 && interleaved);
            if (any)
            {
                float gridCenter = (gridLeft + gridRight) / 2 - ox + ax;   // centred over the grid
                string presetNow = PotSettings.GetPreset(_cont);
                // An empty stored preset is shown as the Default entry, which is index 0 of the
                // choice list.
                string lookNow = presetNow.Length > 0 ? presetNow : DefaultLook;
                var lookLabels = new List<string> { DefaultLook };
                lookLabels.AddRange(Cfg.PresetNames);
                _look.onClick.RemoveAllListeners();
                _look.onClick.AddListener(() => Choose(_look, lookLabels.ToArray(), lookNow, true, idx =>
                {
                    // Choosing index 0 stores the empty string, the same "no preset" value that
                    // the display above maps back to Default.
                    PotSettings.SetPreset(_cont, idx == 0 ? "" : lookLabels[idx]);
                }));
                // one, two or three boxes (look, mix, pattern) are centred over the grid:
                float groupStart = gridCenter - (flowerStacks <= 1 ? nameW / 2 : interleaved ? gap + 1.5f * nameW : nameW + gap / 2);

                // the same size as the item rows
                Place(_look, new Vector2(groupStart, globalY), nameW, rowH);
                SetText(_look, "Look: " + lookNow);
                string mixCur = mixNow == "Grouped by kind" ? "Grouped" : "Mixed";
                string[] mixLabels = { "Mixed", "Grouped" };
                _mix.onClick.RemoveAllListeners();
                _mix.onClick.AddListener(() => Choose(_mix, mixLabels, mixCur, true, idx =>
                {
                    // Popup index 0 is "Mixed", stored as the interleaved mode; index 1 stores the
                    // grouped mode.
                    PotSettings.SetMix(_cont, idx == 0 ? "Interleaved" : "Grouped by kind");
                }));
                Place(_mix, new Vector2(groupStart + nameW + gap, globalY), nameW, rowH);
                string patCur = PotSettings.GetPattern(_cont);
                _pat.onClick.RemoveAllListeners();
                _pat.onClick.AddListener(() => Choose(_pat, PotSettings.Patterns, patCur, true,
                    idx => PotSettings.SetPattern(_cont, PotSettings.Patterns[idx])));
                Place(_pat, new Vector2(groupStart + 2 * (nameW + gap), globalY), nameW, rowH);
                SetText(_pat, "Pattern: " + patCur);
                SetText(_mix, "Mix: " + mixCur);
            }
        }

        /// <summary>
        /// Steps the stored size by d, kept in -2..+2, so a plus press at 2 saves 2 again.
        /// </summary>
        void Size(int x, int y, int d)
        {
            var s = PotSettings.GetSlot(_cont, x, y);
            s.Sz = Mathf.Clamp(s.Sz + d, -2, +2);
            PotSettings.SetSlot(_cont, x, y, s);
        }

        /// <summary>
        /// Shifts the stored offset by cm, kept in -60..60; starting at 0, thirty up presses reach
        /// the top bound.
        /// </summary>
        void Nudge(int x, int y, int cm)
        {
            var s = PotSettings.GetSlot(_cont, x, y);
            s.Cm = Mathf.Clamp(s.Cm + cm, -60, 60);
            PotSettings.SetSlot(_cont, x, y, s);
        }

        // a triangle of the text colour, so no "^" glyph is needed in the font
        Button MakeArrow(string name, bool down)
        {
            var b = Make(name);
            var tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            // Uses the cloned label's colour when one exists, else a fixed amber, so the arrow
            // matches the button's text.
            Color col = tmp != null ? tmp.color : new Color(1.0f, 0.72f, 0.25f, 1);
            if (tmp != null) tmp.text = "";
            if (_tri == null)
            {
                const int N = 32;
                var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
                for (int row = 0; row < N; row++)
                    for (int c = 0; c < N; c++)
                    {
                        // Half-width shrinks linearly from 15.5 at texture row 0 to 0 at row 31;
                        // Unity texture rows count from the bottom, so the wide base is at the
                        // bottom and the triangle points up.
                        float half = (N - 1 - row) / (float)(N - 1) * (N / 2f - 0.5f);
                        // Row 0 fills all 32 columns since |c - 15.5| never exceeds 15.5, while
                        // row 31 fills none because integer columns sit at least 0.5 from the
                        // centre.
                        bool inside = Mathf.Abs(c - (N / 2f - 0.5f)) <= half;
                        t.SetPixel(c, row, inside ? Color.white : new Color(1, 1, 1, 0));
                    }
                // Apply uploads the SetPixel writes; without it the sprite would be built from an
                // unfilled texture.
                t.Apply();
                t.filterMode = FilterMode.Bilinear;
                _tri = Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f));
            }
            var go = new GameObject("arrow", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(b.transform, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(9, 8);
            rt.anchoredPosition = Vector2.zero;
            // The down arrow is the same sprite turned 180 degrees.
            if (down) rt.localRotation = Quaternion.Euler(0, 0, 180);
            var img = go.GetComponent<Image>();
            img.sprite = _tri;
            img.color = col;
            // Raycasts pass through the arrow image to the button underneath, so clicks on the
            // triangle still reach it.
            img.raycastTarget = false;
            return b;
        }

        void ClosePopup()
        {
            // Destroy is deferred to the end of the frame, but clearing _popup right away lets a
            // new popup be created in the same call.
            if (_popup != null) { UnityEngine.Object.Destroy(_popup); _popup = null; }
        }

        // options as a separate overlay, anchored above or below a button
        void Choose(Button anchor, string[] labels, string current, bool up, Action<int> pick)
        {
            // Only one popup exists at a time; opening another replaces it.
            ClosePopup();
            var go = new GameObject("FV_Popup", typeof(RectTransform));
            // Parented to the root after all buttons, so as the last sibling it draws and takes
            // clicks above them.
            go.transform.SetParent(transform, false);
            _popup = go;
            var pr = (RectTransform)go.transform;
            pr.anchorMax = pr.anchorMin = new Vector2(0, 1);
            pr.pivot = new Vector2(0, 1);
            pr.sizeDelta = Vector2.zero;
            pr.anchoredPosition = Vector2.zero;

            // click anywhere else to close
            var blocker = new GameObject("blocker", typeof(RectTransform), typeof(Image), typeof(Button));
            blocker.transform.SetParent(go.transform, false);
            var br = (RectTransform)blocker.transform;
            br.anchorMax = br.anchorMin = new Vector2(0.5f, 0.5f);
            // A 6000-unit square, centred on the zero-size popup root, that covers the screen
            // behind the items; its almost transparent image still receives clicks, so any click
            // outside an item closes the popup.
            br.sizeDelta = new Vector2(6000, 6000);
            br.anchoredPosition = Vector2.zero;
            blocker.GetComponent<Image>().color = new Color(0, 0, 0, 0.001f);
            blocker.GetComponent<Button>().onClick.AddListener(ClosePopup);

            var ar = (RectTransform)anchor.transform;
            float h = ar.sizeDelta.y;
            float w = Mathf.Max(ar.sizeDelta.x, 150);
            // The anchor's anchoredPosition and the popup items share the root's top-left space,
            // so positions carry over directly.
            float ax = ar.anchoredPosition.x;
            float ay = ar.anchoredPosition.y;   // top edge of the anchor, local to our rect
            float total = labels.Length * (h + 2);
            // the list opens above the anchor when up, else below it
            float startY = up ? ay + total + 2 : ay - h - 2;
            for (int i = 0; i < labels.Length; i++)
            {
                var b = Make("FV_Item" + i);
                b.transform.SetParent(go.transform, false);
                int idx = i;
                // The popup closes and a refresh is forced even if pick throws, so the labels
                // never keep showing a stale choice.
                b.onClick.AddListener(() => { try { pick(idx); } finally { ClosePopup(); _next = 0; } });
                // item i sits below item i-1
                Place(b, new Vector2(ax, startY - i * (h + 2)), w, h);
                // The current value is marked with a leading "> ", matched by exact string.
                SetText(b, (labels[i] == current ? "> " : "") + labels[i]);
            }
        }

        static string ColourName(float hue)
        {
            // NaN means no colour chosen and shows as the Default label.
            if (float.IsNaN(hue)) return DefaultLook;
            // Index 0 is the no-colour entry, so the search starts at 1; a hue within 0.5 of a
            // table entry shows that entry's name.
            for (int i = 1; i < PotSettings.ColourHues.Length; i++)
                if (Mathf.Abs(PotSettings.ColourHues[i] - hue) < 0.5f) return PotSettings.ColourNames[i];
            // A hue matching no entry is shown as a whole number.
            return hue.ToString("0");
        }

        // a copy of the take-all button, so it matches the vanilla look
        Button Make(string name)
        {
            // Cloned under this panel from the inventory's take-all button, so it takes that
            // button's sprite, fonts and sounds.
            var go = UnityEngine.Object.Instantiate(_gui.m_takeAllButton.gameObject, transform, false);
            go.name = name;
            // drop vanilla behaviour, keeping one Button and its colour states
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                var tn = mb.GetType().Name;
                // Keeps the button, its image, selectable state and any component named ButtonSfx;
                // every other script from the clone is removed at once.
                if (mb is Button || mb is Image || mb is Selectable || tn == "ButtonSfx") continue;
                UnityEngine.Object.DestroyImmediate(mb);
            }
            var eb = go.GetComponent<Button>();
            var img = go.GetComponent<Image>();
            var cols = eb.colors; var trans = eb.transition; var state = eb.spriteState;
            // The cloned Button is swapped for a new one holding only its colours, transition and
            // sprite states, so the new button's onClick starts empty.
            UnityEngine.Object.DestroyImmediate(eb);
            var nb = go.AddComponent<Button>();
            nb.targetGraphic = img; nb.transition = trans; nb.colors = cols; nb.spriteState = state;
            // children without a label are hidden
            for (int i = 0; i < go.transform.childCount; i++)
            {
                var ch = go.transform.GetChild(i);
                // Children with no text component anywhere below them are hidden; the label child
                // stays for SetText.
                if (ch.GetComponentInChildren<TMPro.TMP_Text>(true) == null) ch.gameObject.SetActive(false);
            }
            go.SetActive(true);
            return nb;
        }

        static void SetText(Button b, string t)
        {
            var tmp = b.GetComponentInChildren<TMPro.TMP_Text>(true);
            // Buttons without a text child, such as ones whose label was not cloned, are left
            // unlabelled.
            if (tmp == null) return;
            tmp.text = t;
            tmp.enableAutoSizing = true;   // fitting in the box is the point
            tmp.fontSizeMin = 8; tmp.fontSizeMax = 16;
            tmp.enableWordWrapping = false;
        }

        /// <summary>
        /// The top-left anchor and pivot make localTopLeft the button's top-left corner in the
        /// root's space, where lower positions have more negative y.
        /// </summary>
        static void Place(Button b, Vector2 localTopLeft, float w, float h)
        {
            var rt = (RectTransform)b.transform;
            rt.anchorMax = rt.anchorMin = new Vector2(0, 1);
            rt.pivot = new Vector2(0, 1);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = localTopLeft;
        }
    }
}
