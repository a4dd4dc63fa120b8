// Stand-in for the Unity engine's UI: rect transforms, UI events, buttons, images and text; they hold their layout, colours, text and listeners, and nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>A transform laid out in its parent's rectangle: local position = the anchor point + anchoredPosition.</summary>
    public partial class RectTransform : Transform
    {
        private Vector2 _anchorMin = new Vector2(0.5f, 0.5f), _anchorMax = new Vector2(0.5f, 0.5f), _pivot = new Vector2(0.5f, 0.5f), _sizeDelta = new Vector2(100f, 100f);

        public Vector2 anchorMin { get => _anchorMin; set { var a = anchoredPosition; _anchorMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => _anchorMax; set { var a = anchoredPosition; _anchorMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => _pivot; set { var a = anchoredPosition; _pivot = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get => _sizeDelta; set { var a = anchoredPosition; _sizeDelta = value; anchoredPosition = a; } }
        public Vector2 anchoredPosition
        {
            get => new Vector2(localPosition.x, localPosition.y) - AnchorPoint();
            set { var p = AnchorPoint() + value; localPosition = new Vector3(p.x, p.y, localPosition.z); }
        }

        public Rect rect
        {
            get
            {
                var pr = parent is RectTransform p ? p.rect : default;
                var size = _sizeDelta + Vector2.Scale(_anchorMax - _anchorMin, new Vector2(pr.width, pr.height));
                return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
            }
        }

        // The point in the parent's space that the anchors and pivot give (the origin without a rect parent).
        private Vector2 AnchorPoint()
        {
            if (!(parent is RectTransform p)) return Vector2.zero;
            var pr = p.rect;
            var a = new Vector2(Mathf.LerpUnclamped(_anchorMin.x, _anchorMax.x, _pivot.x), Mathf.LerpUnclamped(_anchorMin.y, _anchorMax.y, _pivot.y));
            return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
        }

        /// <summary>The rectangle's corners in world space: bottom left, top left, top right, bottom right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal void CopyLayout(RectTransform s) { _anchorMin = s._anchorMin; _anchorMax = s._anchorMax; _pivot = s._pivot; _sizeDelta = s._sizeDelta; }
    }

    public sealed partial class GameObject
    {
        /// <summary>Adding a RectTransform replaces the object's Transform, keeping its place and children.</summary>
        internal Transform UseTransform(Type type)
        {
            var old = transform;
            var t = (Transform)Activator.CreateInstance(type, true);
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
}

namespace UnityEngine.EventSystems
{
    public partial class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public partial class UnityEvent
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToList()) c(); }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
    }

    public partial struct SpriteState
    {
        public Sprite highlightedSprite, pressedSprite, selectedSprite, disabledSprite;
    }

    public partial class Selectable : EventSystems.UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public ColorBlock colors { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public SpriteState spriteState { get; set; }
        public Graphic targetGraphic { get; set; }
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public abstract partial class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }

    public partial class TextMeshProUGUI : TMP_Text { }
}
