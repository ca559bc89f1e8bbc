// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.EventSystems, Canvas, RectTransform, Sprite): the
// widgets hold their values, layout rects follow the engine's anchor/offset arithmetic, and nothing is drawn or
// clicked (no pointer exists). Listeners run only when the program invokes an event itself.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public sealed class Sprite : Object { }

    public sealed class Canvas : Behaviour { }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public Vector2 offsetMin
        {
            get => anchoredPosition - Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Scale(d, pivot); }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only stores the object. Unity's EventSystem also sends deselect and select events to the
        /// old and new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void OnEnable() { if (current == null) current = this; }
        void OnDisable() { if (current == this) current = null; }
    }
}

namespace UnityEngine.UI
{
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class MaskableGraphic : Graphic { }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get; set; } = true;
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
    }

    public class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier;
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f), pressedColor = new Color(0.78431374f, 0.78431374f, 0.78431374f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f), disabledColor = new Color(0.78431374f, 0.78431374f, 0.78431374f, 0.5019608f),
            colorMultiplier = 1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        internal static Selectable selected;
        /// <summary>
        /// This sets the static selection even when no EventSystem exists. In Unity, Select does
        /// nothing without one.
        /// </summary>
        public virtual void Select() { selected = this; EventSystem.current?.SetSelectedGameObject(gameObject); }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
    }

    public class Toggle : Selectable
    {
        public enum ToggleTransition { None, Fade }
        public class ToggleEvent : UnityEvent<bool> { }
        bool on;
        public Graphic graphic;
        public ToggleTransition toggleTransition = ToggleTransition.Fade;
        public ToggleEvent onValueChanged { get; set; } = new();
        /// <summary>
        /// Only raises onValueChanged. Unity's Toggle also shows or hides the checkmark graphic
        /// when the value changes.
        /// </summary>
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
    }

    public class Slider : Selectable
    {
        float current;
        public RectTransform fillRect { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        /// <summary>
        /// Clamps against the bounds in force when it is set, and never touches fillRect or raises
        /// an event. Unity's Slider clamps again when minValue or maxValue changes and moves the
        /// fill to match.
        /// </summary>
        public float value { get => current; set => current = Mathf.Clamp(value, minValue, maxValue); }
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard, Password = 7 }
        public class SubmitEvent : UnityEvent<string> { }
        string content = "";
        public SubmitEvent onEndEdit { get; set; } = new();
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        public ContentType contentType { get; set; }
        public int characterLimit { get; set; }
        public Color selectionColor { get; set; }
        public Color caretColor { get; set; }
        public bool customCaretColor { get; set; }
        bool activated;
        public bool isFocused => activated && selected == this && isActiveAndEnabled;
        /// <summary>
        /// The raw content goes to textComponent even for Password. Unity's InputField shows
        /// asterisks there instead.
        /// </summary>
        public string text { get => content; set { content = value ?? ""; if (characterLimit > 0 && content.Length > characterLimit) content = content.Substring(0, characterLimit); if (textComponent != null) textComponent.text = content; } }
        /// <summary>
        /// Here isFocused turns true at once. Unity's InputField only becomes focused in the update
        /// after ActivateInputField.
        /// </summary>
        public void ActivateInputField() { Select(); activated = true; }
    }

    public class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new(1, -1);
    }
    public class Outline : Shadow { }

    // Builds the engine's default toggle: a Background image holding a Checkmark image, and a Label text.
    public static class DefaultControls
    {
        public struct Resources { }
        public static GameObject CreateToggle(Resources resources)
        {
            var root = new GameObject("Toggle", typeof(RectTransform), typeof(Toggle));
            var background = new GameObject("Background", typeof(RectTransform), typeof(Image));
            var checkmark = new GameObject("Checkmark", typeof(RectTransform), typeof(Image));
            var label = new GameObject("Label", typeof(RectTransform), typeof(Text));
            background.transform.SetParent(root.transform, false);
            checkmark.transform.SetParent(background.transform, false);
            label.transform.SetParent(root.transform, false);
            var toggle = root.GetComponent<Toggle>();
            toggle.isOn = true;
            toggle.targetGraphic = background.GetComponent<Image>();
            toggle.graphic = checkmark.GetComponent<Image>();
            label.GetComponent<Text>().text = "Toggle";
            ((RectTransform)root.transform).sizeDelta = new Vector2(160, 20);
            return root;
        }
    }
}
