// Plain stand-in of the Unity engine's UI (UnityEngine.UI, UnityEngine.EventSystems): graphics,
// images, buttons, scroll views and layout parts keep their settings; pointer events reach the
// handlers that the host sends them to (EventSystem.Send*).
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public class BaseEventData
    {
        /// <summary>
        /// Unity's BaseEventData.currentInputModule gives the event system's current input module,
        /// but in this stub it gives the current EventSystem itself, and the constructor drops its
        /// argument.
        /// </summary>
        public EventSystem currentInputModule => EventSystem.current;
        public bool used { get; private set; }
        public BaseEventData(EventSystem eventSystem) { }
        public void Use() => used = true;
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    /// <summary>Turns a scroll delta into wheel notches: one notch a unit.</summary>
    public class BaseInputModule : UIBehaviour
    {
        public virtual Vector2 ConvertPointerEventScrollDeltaToTicks(Vector2 delta) => delta;
    }

    public class EventSystem : UIBehaviour
    {
        public BaseInputModule currentInputModule => GetComponent<BaseInputModule>();
        private static EventSystem _current;
        public static EventSystem current { get => _current != null ? _current : null; set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }

        private void Awake() { if (_current == null) _current = this; }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (currentSelectedGameObject == selected) return;
            var data = new BaseEventData(this);
            if (currentSelectedGameObject != null)
                foreach (var h in currentSelectedGameObject.GetComponents<IDeselectHandler>()) h.OnDeselect(data);
            currentSelectedGameObject = selected;
            if (selected != null)
                foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(data);
        }

        /// <summary>
        /// In this stub the event data passed in is dropped and the handlers get a new one, unlike
        /// Unity, which passes the given data on to them.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected, BaseEventData data) => SetSelectedGameObject(selected);

        /// <summary>The host moves the pointer onto an object: its enter handlers run.</summary>
        public static void SendPointerEnter(GameObject target) =>
            Send<IPointerEnterHandler>(target, h => h.OnPointerEnter(new PointerEventData(current) { pointerEnter = target }));

        /// <summary>The host clicks an object: its click handlers run, and a Button's onClick.</summary>
        public static void SendClick(GameObject target, PointerEventData.InputButton button = PointerEventData.InputButton.Left) =>
            Send<IPointerClickHandler>(target, h => h.OnPointerClick(new PointerEventData(current) { button = button, pointerPress = target }));

        /// <summary>The handlers of the nearest object up the hierarchy that has one, as the engine bubbles an event.</summary>
        private static void Send<T>(GameObject target, Action<T> call)
        {
            for (var t = target?.transform; t != null; t = t.parent)
            {
                var handlers = t.gameObject.GetComponents<T>();
                if (handlers.Length == 0) continue;
                foreach (var h in handlers)
                    if (!(h is Behaviour b) || b.isActiveAndEnabled) call(h);
                return;
            }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _calls = new();
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _calls = new();
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void RemoveAllListeners() => _calls.Clear();
        public void Invoke(T0 arg) { foreach (var c in _calls.ToArray()) c(arg); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        public Canvas canvas => GetComponentInParent<Canvas>();
    }

    public abstract class MaskableGraphic : Graphic
    {
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public Font font { get; set; }
        public TextAnchor alignment { get; set; }
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1f, -1f);
    }

    public class Outline : Shadow { }

    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white,
            selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            // Only this object's own interactable flag counts here; unlike Unity, an enclosing
            // CanvasGroup with interactable off does not block the click.
            if (eventData.button == PointerEventData.InputButton.Left && IsActive() && interactable) onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        public ToggleEvent onValueChanged { get; set; } = new();
        public Graphic graphic { get; set; }
        /// <summary>
        /// Changing isOn here only raises onValueChanged; unlike Unity, the toggle's graphic is not
        /// faded in or out to match.
        /// </summary>
        public bool isOn { get => _isOn; set { if (_isOn == value) return; _isOn = value; onValueChanged.Invoke(value); } }
        /// <summary>
        /// Any mouse button flips the toggle in this stub, while Unity's Toggle reacts only to the
        /// left button.
        /// </summary>
        public void OnPointerClick(PointerEventData eventData) { if (IsActive() && interactable) isOn = !isOn; }
    }

    public class Scrollbar : Selectable
    {
        public class ScrollEvent : UnityEvent<float> { }
        private float _value;
        public float value { get => _value; set { value = Mathf.Clamp01(value); if (_value == value) return; _value = value; onValueChanged.Invoke(value); } }
        public float size { get; set; } = 0.2f;
        public ScrollEvent onValueChanged { get; set; } = new();
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public Scrollbar horizontalScrollbar { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new();

        public float verticalNormalizedPosition
        {
            get => verticalScrollbar != null ? verticalScrollbar.value : _vertical;
            // In this stub, setting the value only stores it clamped, passes it to the scrollbar
            // and raises onValueChanged at once, even when it is unchanged; unlike Unity, the
            // content is not moved.
            set { _vertical = Mathf.Clamp01(value); if (verticalScrollbar != null) verticalScrollbar.value = _vertical; onValueChanged.Invoke(normalizedPosition); }
        }

        /// <summary>
        /// The horizontal part is always 0 here, whatever the scroll, unlike Unity, which reports
        /// the content's real horizontal position.
        /// </summary>
        public Vector2 normalizedPosition => new(0f, _vertical);
        private float _vertical = 1f;

        public virtual void OnScroll(PointerEventData data)
        {
            if (!vertical || content == null) return;
            float viewH = (viewport != null ? viewport : (RectTransform)transform).rect.height;
            float extra = content.rect.height - viewH;
            if (extra <= 0f) return;
            verticalNormalizedPosition += data.scrollDelta.y * scrollSensitivity / extra;
        }
    }

    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }
}
