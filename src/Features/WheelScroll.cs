using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyroTec.Features;

/// <summary>Smooth wheel scrolling for a list: each wheel notch moves the content by a fixed step, and the content glides to that target.</summary>
internal sealed class WheelScroll : MonoBehaviour, IScrollHandler
{
    private const float Step = 120f;

    internal ScrollRect Rect;
    private bool _moving;
    private float _target;
    private float _last;

    /// <summary>Wheel over the list: adds one step per notch onto the target. The glide itself runs in Update.</summary>
    public void OnScroll(PointerEventData e)
    {
        if (Rect == null || Rect.content == null) return;
        BaseInputModule input = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
        float notches = input != null ? input.ConvertPointerEventScrollDeltaToTicks(e.scrollDelta).y : e.scrollDelta.y;
        if (Mathf.Abs(notches) < 0.0001f) return;
        float here = Rect.content.anchoredPosition.y;
        // While a glide runs, each notch adds onto the pending target instead of the current
        // position, so quick notches add up. The target stays within 0..Range(), and a positive
        // tick count lowers y.
        _target = Mathf.Clamp((_moving ? _target : here) - notches * Step, 0f, Range());
        _last = here;
        _moving = true;
    }

    private float Range()
    {
        RectTransform view = Rect.viewport != null ? Rect.viewport : (RectTransform)Rect.transform;
        return Mathf.Max(0f, Rect.content.rect.height - view.rect.height);
    }

    private void Update()
    {
        if (!_moving || Rect == null || Rect.content == null) return;
        RectTransform content = Rect.content;
        Vector2 position = content.anchoredPosition;
        // The content moved more than half a unit since the last frame by something other than
        // this glide, so the glide stops and leaves it there.
        if (Mathf.Abs(position.y - _last) > 0.5f) { _moving = false; return; }
        float target = Mathf.Clamp(_target, 0f, Range());
        // The eased share is frame-rate independent. At 60 fps, 1 - e^(-0.3) ≈ 0.26 of the
        // remaining distance is covered per frame.
        position.y = Mathf.Lerp(position.y, target, 1f - Mathf.Exp(-18f * Time.unscaledDeltaTime));
        if (Mathf.Abs(position.y - target) < 0.5f) { position.y = target; _moving = false; }
        content.anchoredPosition = position;
        _last = position.y;
        // Zeroing the velocity keeps the ScrollRect's own inertia from pulling against the glide.
        Rect.velocity = Vector2.zero;
    }

    private void OnDisable() { _moving = false; }
}
