// Stand-in for the Unity engine's UI: rect transforms, events, UI components, the event system and TextMeshPro text; they hold their data and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public sealed partial class GameObject
    {
        /// <summary>A RectTransform takes the place of the object's Transform, keeping its place and children.</summary>
        internal Transform UseTransform(Type type) => UseTransform((Transform)Activator.CreateInstance(type, true));
        internal Transform UseTransform(Transform t)
        {
            var old = transform;
            t._gameObject = this;
            t.localPosition = old.localPosition; t.localRotation = old.localRotation; t.localScale = old.localScale;
            _components[_components.IndexOf(old)] = t;
            transform = t;
            t.SetParent(old.parent, false);
            old.SetParent(null, false);
            foreach (var ch in old._children.ToList()) ch.SetParent(t, false);
            return t;
        }
    }

    /// <summary>A UI rectangle placed by anchors in its parent's rectangle; its local position follows the layout values.</summary>
    public partial class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f);
        private Vector2 _sizeDelta = new Vector2(100f, 100f), _anchoredPosition;

        public Vector2 anchorMin { get => _anchorMin; set { _anchorMin = value; Place(); } }
        public Vector2 anchorMax { get => _anchorMax; set { _anchorMax = value; Place(); } }
        public Vector2 pivot { get => _pivot; set { _pivot = value; Place(); } }
        public Vector2 sizeDelta { get => _sizeDelta; set { _sizeDelta = value; Place(); } }
        public Vector2 anchoredPosition { get => _anchoredPosition; set { _anchoredPosition = value; Place(); } }
        public Vector2 offsetMin
        {
            get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
            set { var max = offsetMax; _sizeDelta = max - value; _anchoredPosition = value + Vector2.Scale(_sizeDelta, _pivot); Place(); }
        }
        public Vector2 offsetMax
        {
            get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
            set { var min = offsetMin; _sizeDelta = value - min; _anchoredPosition = min + Vector2.Scale(_sizeDelta, _pivot); Place(); }
        }

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);

        /// <summary>The rectangle around the pivot, in local space.</summary>
        public Rect rect
        {
            get
            {
                var pr = ParentRect;
                float w = _sizeDelta.x + pr.width * (_anchorMax.x - _anchorMin.x);
                float h = _sizeDelta.y + pr.height * (_anchorMax.y - _anchorMin.y);
                return new Rect(-_pivot.x * w, -_pivot.y * h, w, h);
            }
        }

        /// <summary>
        /// Only setting this rectangle's own layout values moves it. Changing a parent's size or
        /// anchors does not re-place the children in this stub, while Unity updates them.
        /// </summary>
        private void Place()
        {
            var pr = ParentRect;
            float ax = Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x), ay = Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y);
            localPosition = new Vector3(pr.x + pr.width * ax + _anchoredPosition.x, pr.y + pr.height * ay + _anchoredPosition.y, localPosition.z);
        }

        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }

        internal RectTransform CopyRect() => new RectTransform { _anchorMin = _anchorMin, _anchorMax = _anchorMax, _pivot = _pivot, _sizeDelta = _sizeDelta, _anchoredPosition = _anchoredPosition };
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool blocksRaycasts { get; set; } = true;
        public bool interactable { get; set; } = true;
    }

    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public partial class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }

    public partial class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in _calls.ToList()) c(arg0); }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;
    }

    public partial struct SpriteState { }

    public partial struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode;
    }

    public partial class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f };
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; } = new Navigation { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// This stub does not consult a CanvasGroup with interactable off on a parent, as Unity
        /// does. Here such a control still counts as interactable.
        /// </summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled;
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A click on the button: its listeners run while it is active and interactable.</summary>
        public void OnPointerClick(PointerEventData eventData)
        {
            // Any pointer button clicks in this stub. Unity's Button reacts only to the left
            // button.
            if (IsInteractable()) onClick.Invoke();
        }
    }

    public partial class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public partial class SliderEvent : UnityEvent<float> { }
        private float _value;

        public Direction direction { get; set; }
        public bool wholeNumbers { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// Changing minValue or maxValue does not re-clamp the current value in this stub. Unity
        /// sets the value again through the new range and notifies listeners if it changes.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();

        /// <summary>Setting the value (as a drag does) keeps it in range and tells the listeners when it changes.</summary>
        public float value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float v, bool notify)
        {
            v = Mathf.Clamp(v, minValue, maxValue);
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == _value) return;
            _value = v;
            // Only the fill's right anchor moves here, whatever the direction, and the handle
            // stays put. Unity also moves the handle, and for reversed directions it moves the
            // other anchor. Example: min 0, max 10, v 4 gives anchorMax.x 0.4.
            if (fillRect != null) fillRect.anchorMax = new Vector2(maxValue > minValue ? (v - minValue) / (maxValue - minValue) : 0f, fillRect.anchorMax.y);
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class LayoutElement : Behaviour
    {
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public bool ignoreLayout { get; set; }
    }

    public abstract partial class LayoutGroup : Behaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
    }

    public abstract partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childControlWidth { get; set; }
        public bool childControlHeight { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public partial class ScrollRect : Behaviour
    {
        public RectTransform viewport { get; set; }
    }

    public static partial class LayoutRebuilder
    {
        /// <summary>Nothing is drawn, so there is no laid-out geometry to rebuild; the preferred sizes are read as asked.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }

    /// <summary>Preferred sizes: a layout element's own, else a layout group's children along its axis (summed with spacing) or across it (the largest), plus padding.</summary>
    public static partial class LayoutUtility
    {
        public static float GetPreferredWidth(RectTransform rect) => Preferred(rect, 0);
        public static float GetPreferredHeight(RectTransform rect) => Preferred(rect, 1);

        private static float Preferred(RectTransform rect, int axis)
        {
            if (rect == null) return 0f;
            var le = rect.GetComponent<LayoutElement>();
            float own = le == null ? -1f : axis == 0 ? le.preferredWidth : le.preferredHeight;
            if (own >= 0f) return own;
            var g = rect.GetComponent<HorizontalOrVerticalLayoutGroup>();
            // Any rectangle without a LayoutElement preferred size or a layout group gives 0 here,
            // text included. The childControl and childForceExpand flags are ignored. Unity
            // measures text and other layout sources, and it uses a child's own size where the
            // group does not control it.
            if (g == null) return 0f;
            bool along = (g is HorizontalLayoutGroup) == (axis == 0);
            var kids = rect.Cast<Transform>().Where(t => t.gameObject.activeSelf && !(t.GetComponent<LayoutElement>()?.ignoreLayout ?? false))
                           .Select(t => Preferred(t as RectTransform, axis)).ToList();
            float pad = axis == 0 ? g.padding.horizontal : g.padding.vertical;
            if (kids.Count == 0) return pad;
            return pad + (along ? kids.Sum() + g.spacing * (kids.Count - 1) : kids.Max());
        }
    }
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }

    public partial class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position { get; set; }
    }

    public partial struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public partial class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        private void OnEnable() => current = this;

        /// <summary>The raycast-target graphics under the position, the last drawn (topmost) first.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            var corners = new Vector3[4];
            foreach (var g in Enumerable.Reverse(FindObjectsOfType<Graphic>()))
            {
                // Hits are tested only against the world x and y of corners 0 and 2, and
                // CanvasGroup.blocksRaycasts is not consulted. Unity's raycaster respects it and
                // orders results by canvas and depth.
                if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                g.rectTransform.GetWorldCorners(corners);
                var p = eventData.position;
                if (p.x >= corners[0].x && p.x <= corners[2].x && p.y >= corners[0].y && p.y <= corners[2].y)
                    raycastResults.Add(new RaycastResult { gameObject = g.gameObject });
            }
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Top, TopRight, Left, Center, Right, BottomLeft, Bottom, BottomRight }
    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public partial class TMP_FontAsset : ScriptableObject { }

    public abstract partial class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableAutoSizing { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
        public Vector4 margin { get; set; }
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
