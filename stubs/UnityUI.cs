// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems) and TextMeshPro (TMPro):
// plain components that keep their values; a click or a pointer event runs the listeners, as the EventSystem would.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        /// <summary>
        /// Runs only listeners added at runtime; Unity's UnityEvent also runs persistent listeners
        /// set in the editor.
        /// </summary>
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }
    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }
    public class PointerEventData : BaseEventData { }
    /// <summary>
    /// Only these two kinds exist here; Unity's EventTriggerType has many more, such as PointerExit
    /// and PointerClick.
    /// </summary>
    public enum EventTriggerType { PointerEnter, Select }
    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }
        public class Entry { public EventTriggerType eventID; public TriggerEvent callback = new TriggerEvent(); }
        public List<Entry> triggers = new List<Entry>();
        public void OnPointerEnter(PointerEventData data) => Run(EventTriggerType.PointerEnter, data);
        public void OnSelect(BaseEventData data) => Run(EventTriggerType.Select, data);
        void Run(EventTriggerType type, BaseEventData data) { foreach (Entry e in triggers) if (e.eventID == type) e.callback.Invoke(data); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public class Image : Graphic { public Sprite sprite; public bool preserveAspect; }
    public class Text : Graphic { public string text; public int fontSize; }
    public struct ColorBlock { public Color normalColor; }
    public class Button : MonoBehaviour
    {
        public UnityEvent onClick = new UnityEvent();
        public bool interactable = true;
        public ColorBlock colors;
        public void OnPointerClick(PointerEventData data) { if (interactable && gameObject.activeInHierarchy) onClick.Invoke(); }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, TopLeft }
    public enum TextWrappingModes { NoWrap, Normal }
    public class TMP_FontAsset : UnityEngine.Object { }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
    }
    public class TextMeshProUGUI : TMP_Text { }
}
