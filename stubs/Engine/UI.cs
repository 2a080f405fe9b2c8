// Stand-in for the Unity engine: UnityEngine.Events, UnityEngine.UI, UnityEngine.EventSystems,
// TextMesh Pro (TMPro) and the (empty) UnityEngine.SceneManagement namespace. Nothing is rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Runtime listeners only; Instantiate copies them with the component (CloneEvent).
    public abstract partial class UnityEventBase
    {
        internal List<Delegate> _calls = new();
        public void RemoveAllListeners() => _calls.Clear();
        internal UnityEventBase CloneEvent()
        {
            var c = (UnityEventBase)MemberwiseClone();
            c._calls = new List<Delegate>(_calls);
            return c;
        }
        protected Delegate[] Calls() => _calls.ToArray();
    }

    public partial class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => _calls.Add(call);
        public void RemoveListener(UnityAction call) => _calls.Remove(call);
        public void Invoke() { foreach (UnityAction c in Calls()) c(); }
    }

    public partial class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => _calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _calls.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler { }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }

    public partial class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public abstract partial class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public partial class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> _systems = new();
        public static EventSystem current { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject { get; private set; }
        public bool alreadySelecting { get; private set; }

        /// <summary>
        /// Here the most recently enabled system becomes current, and disabling it hands over to
        /// the last one still enabled; in Unity current is the first enabled system in the list.
        /// </summary>
        protected virtual void OnEnable() { _systems.Add(this); current = this; }
        protected virtual void OnDisable()
        {
            _systems.Remove(this);
            if (current == this) current = _systems.LastOrDefault();
        }
        protected virtual void Update()
        {
            if (current == this) GetComponents<BaseInputModule>().FirstOrDefault(m => m.isActiveAndEnabled)?.Process();
        }

        public void SetSelectedGameObject(GameObject selected) => SetSelectedGameObject(selected, new BaseEventData(this));
        // The old selection gets OnDeselect (a focused input field ends editing), the new one OnSelect.
        public void SetSelectedGameObject(GameObject selected, BaseEventData pointer)
        {
            if (alreadySelecting) { Debug.LogError("Attempting to select " + selected + " while already selecting an object."); return; }
            if (selected == currentSelectedGameObject) return;
            alreadySelecting = true;
            try
            {
                var old = currentSelectedGameObject;
                if (old != null) foreach (var h in old.GetComponents<IDeselectHandler>()) h.OnDeselect(pointer);
                currentSelectedGameObject = selected;
                if (selected != null) foreach (var h in selected.GetComponents<ISelectHandler>()) h.OnSelect(pointer);
            }
            finally { alreadySelecting = false; }
        }
    }

    public partial class BaseInputModule : UIBehaviour
    {
        /// <summary>
        /// Empty here, and neither InputSystemUIInputModule nor StandaloneInputModule overrides it,
        /// so no pointer, navigation or submit events reach the UI; in Unity this method is
        /// abstract and the modules dispatch those events.
        /// </summary>
        public virtual void Process() { }
    }

    public partial class StandaloneInputModule : BaseInputModule { }
}

namespace UnityEngine.UI
{
    public partial class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
    }

    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic { }

    public partial struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public partial class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public bool interactable { get; set; } = true;

        public virtual void Select()
        {
            var es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable
    {
        public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public partial class GraphicRaycaster : UIBehaviour { }
    public partial class RectMask2D : UIBehaviour { }
    public abstract partial class LayoutGroup : UIBehaviour { }
    public partial class VerticalLayoutGroup : LayoutGroup { }

    public partial class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        public ScaleMode uiScaleMode { get; set; }
        public float scaleFactor { get; set; } = 1;
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, Left = 513, Center = 514, MidlineLeft = 4097, Midline = 4098,
    }

    public partial class TMP_FontAsset : ScriptableObject { }

    public partial class TMP_Text : MaskableGraphic
    {
        string _text = "";
        public virtual string text { get => _text; set => _text = value ?? ""; }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
    }

    public partial class TextMeshProUGUI : TMP_Text { }

    // A text box. Typing is stood in by setting text while focused; ending the edit fires onEndEdit.
    public partial class TMP_InputField : Selectable
    {
        public partial class SubmitEvent : UnityEvent<string> { }
        public partial class OnChangeEvent : UnityEvent<string> { }
        public partial class SelectionEvent : UnityEvent<string> { }

        string _text = "";
        bool _focused;
        public RectTransform textViewport { get; set; }
        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public float pointSize { get; set; } = 36;
        public Color caretColor { get; set; } = new Color(50f / 255, 50f / 255, 50f / 255);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(168f / 255, 206f / 255, 1, 192f / 255);
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public bool isFocused => _focused;

        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
                if (value == _text) return;
                _text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ActivateInputField()
        {
            if (!IsActive() || !interactable) return;
            var es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting) { es.SetSelectedGameObject(gameObject); return; }
            // Focus is set at once here, so isFocused is true right after the call; in Unity
            // activation is deferred to the field's next update.
            _focused = true;
        }
        public override void Select()
        {
            if (EventSystem.current != null) base.Select();
            else if (IsActive() && interactable && !_focused) { onSelect.Invoke(_text); _focused = true; }
        }
        public override void OnSelect(BaseEventData eventData)
        {
            onSelect.Invoke(_text);
            if (IsActive() && interactable) _focused = true;
        }
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!_focused) return;
            _focused = false;
            onEndEdit.Invoke(_text);
        }
        protected virtual void OnDisable() => DeactivateInputField();
    }
}

namespace UnityEngine.SceneManagement
{
    public static partial class SceneManager { }
}
