// Stand-in for UnityEngine's UI parts: RectTransform, RectTransformUtility, Canvas, CanvasRenderer, UnityEngine.UI (uGUI:
// Graphic, Image, Selectable, Button, Slider, ScrollRect, LayoutElement, RectMask2D, CanvasScaler, GraphicRaycaster),
// UnityEngine.EventSystems and UnityEngine.Events. Layout and drawing do not run; values hold what is set.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public class RectTransform : Transform
    {
        public RectTransform() { }
        public RectTransform(IntPtr pointer) : base(pointer) { }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        private Vector2 _anchored;
        private float _z;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        // A root overlay canvas covers the screen, its centre at the screen's, as Unity drives it.
        private bool ScreenRoot => parent == null && GetComponent<Canvas>() is { } c && c && c.renderMode == RenderMode.ScreenSpaceOverlay;

        // The point in the parent the anchors and pivot put at anchoredPosition zero.
        private Vector2 AnchorRef
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
            }
        }

        // Kept as anchoredPosition, so it stays when the parent's rect changes; localPosition follows from it.
        public Vector2 anchoredPosition { get => _anchored; set => _anchored = value; }

        public override Vector3 localPosition
        {
            get
            {
                if (ScreenRoot) return new Vector3(Screen.width / 2f, Screen.height / 2f, 0f);
                Vector2 a = AnchorRef;
                return new Vector3(a.x + _anchored.x, a.y + _anchored.y, _z);
            }
            set { Vector2 a = AnchorRef; _anchored = new Vector2(value.x - a.x, value.y - a.y); _z = value.z; }
        }

        public Rect rect
        {
            get
            {
                if (ScreenRoot) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Rect pr = ParentRect;
                float w = pr.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = pr.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        public void GetWorldCorners(Il2CppStructArray<Vector3> fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }

        internal override void CopyTo(Transform t)
        {
            if (t is not RectTransform r) { base.CopyTo(t); return; }
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.pivot = pivot; r.sizeDelta = sizeDelta; r._anchored = _anchored; r._z = _z;
            r.localRotation = localRotation; r.localScale = localScale;
        }
    }

    public sealed class CanvasRenderer : Component
    {
        private float _alpha = 1f;
        public CanvasRenderer() { }
        public CanvasRenderer(IntPtr pointer) : base(pointer) { }
        public void SetAlpha(float alpha) => _alpha = alpha;
    }

    public sealed class RectTransformUtility
    {
        // Screen points are taken as world points of an overlay canvas (camera null), as Unity does.
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored here and the result is always true. Unity casts a ray through a given
            // camera for camera-space and world-space canvases, and returns false when that ray
            // misses the rectangle's plane.
            Vector3 p = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            localPoint = new Vector2(p.x, p.y);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public Canvas() { }
        public Canvas(IntPtr pointer) : base(pointer) { }
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public Camera worldCamera { get; set; }

        // The outermost Canvas above this one (itself when there is none).
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent) if (t.GetComponent<Canvas>() is { } c && c) root = c;
                return root;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }

    // An IL2CPP delegate made from a managed one.
    public sealed class UnityAction : Il2CppSystem.Object
    {
        private readonly Action _invoke;
        public UnityAction(Action invoke) { _invoke = invoke; }
        public void Invoke() => _invoke();
        public static implicit operator UnityAction(Action invoke) => invoke == null ? null : new UnityAction(invoke);
    }

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        // Listeners set up in the editor (none are made here); their state can be switched off.
        internal readonly List<UnityEventCallState> persistent = new List<UnityEventCallState>();
        public int GetPersistentEventCount() => persistent.Count;
        public void SetPersistentListenerState(int index, UnityEventCallState state) => persistent[index] = state;
    }

    public class UnityEvent : UnityEventBase
    {
        private readonly List<UnityAction> _calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c.Invoke(); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected UIBehaviour() { }
        protected UIBehaviour(IntPtr pointer) : base(pointer) { }
    }

    public class EventSystem : UIBehaviour
    {
        public EventSystem() { }
        public EventSystem(IntPtr pointer) : base(pointer) { }
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        private void OnEnable() { if (current == null) current = this; }
        /// <summary>
        /// Disabling the current system leaves current null in this stub even when another
        /// EventSystem is enabled. Unity hands current to the next enabled one.
        /// </summary>
        private void OnDisable() { if (current == this) current = null; }
    }

    public abstract class BaseInputModule : UIBehaviour
    {
        protected BaseInputModule() { }
        protected BaseInputModule(IntPtr pointer) : base(pointer) { }
    }

    public class StandaloneInputModule : BaseInputModule
    {
        public StandaloneInputModule() { }
        public StandaloneInputModule(IntPtr pointer) : base(pointer) { }
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        protected BaseRaycaster() { }
        protected BaseRaycaster(IntPtr pointer) : base(pointer) { }
    }

    public class BaseEventData : Il2CppSystem.Object
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        protected Graphic() { }
        protected Graphic(IntPtr pointer) : base(pointer) { }
        public virtual Color color { get; set; } = Color.white;
        public virtual Material material { get; set; }
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public abstract class MaskableGraphic : Graphic
    {
        protected MaskableGraphic() { }
        protected MaskableGraphic(IntPtr pointer) : base(pointer) { }
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }
        public Image() { }
        public Image(IntPtr pointer) : base(pointer) { }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public Selectable() { }
        public Selectable(IntPtr pointer) : base(pointer) { }
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent
        {
        }

        public Button() { }
        public Button(IntPtr pointer) : base(pointer) { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Slider : Selectable
    {
        private float _value;
        public Slider() { }
        public Slider(IntPtr pointer) : base(pointer) { }
        /// <summary>
        /// Changing minValue, maxValue or wholeNumbers leaves an already set value as it was in
        /// this stub. Unity's Slider clamps it again to the new range.
        /// </summary>
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }

        // Clamped to the range (and rounded when wholeNumbers), as Unity's Slider keeps it.
        public float value
        {
            get => _value;
            set { float v = Mathf.Clamp(value, minValue, maxValue); _value = wholeNumbers ? Mathf.Round(v) : v; }
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public ScrollRect() { }
        public ScrollRect(IntPtr pointer) : base(pointer) { }
        public float verticalNormalizedPosition { get; set; }
    }

    public class LayoutElement : UIBehaviour
    {
        public LayoutElement() { }
        public LayoutElement(IntPtr pointer) : base(pointer) { }
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
    }

    public class RectMask2D : UIBehaviour
    {
        public RectMask2D() { }
        public RectMask2D(IntPtr pointer) : base(pointer) { }
    }

    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public CanvasScaler() { }
        public CanvasScaler(IntPtr pointer) : base(pointer) { }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    [RequireComponent(typeof(Canvas))]
    public class GraphicRaycaster : BaseRaycaster
    {
        public GraphicRaycaster() { }
        public GraphicRaycaster(IntPtr pointer) : base(pointer) { }
    }
}
