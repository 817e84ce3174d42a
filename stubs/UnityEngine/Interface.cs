// Stand-in for the engine: user interface components, events and the event system (no drawing, no layout).
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events {
  public delegate void UnityAction();

  public class UnityEvent {
    readonly List<UnityAction> _listeners = new();
    public void AddListener(UnityAction call) => _listeners.Add(call);
    public void Invoke() {
      foreach (UnityAction a in _listeners.ToArray()) a();
    }
  }
}

namespace UnityEngine.EventSystems {
  public class EventSystem : MonoBehaviour {
    public static EventSystem current { get; internal set; }
    void Awake() => current = this;

    // Nothing is drawn, so nothing of the interface is ever under the pointer.
    public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
  }

  public sealed class StandaloneInputModule : Behaviour {}

  public class PointerEventData {
    public PointerEventData(EventSystem eventSystem) {}
    public Vector2 position { get; set; }
  }

  public struct RaycastResult {}

  public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
  public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
  public interface IPointerDownHandler { void OnPointerDown(PointerEventData eventData); }
  public interface IPointerUpHandler { void OnPointerUp(PointerEventData eventData); }
}

namespace UnityEngine.UI {
  [RequireComponent(typeof(RectTransform))]
  public class Graphic : Behaviour {
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
  }

  public class Text : Graphic {
    public string text { get; set; } = "";
    public Font font { get; set; }
    public int fontSize { get; set; } = 14;
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public HorizontalWrapMode horizontalOverflow { get; set; }
    public VerticalWrapMode verticalOverflow { get; set; }
    public bool resizeTextForBestFit { get; set; }
    public int resizeTextMinSize { get; set; }
    public int resizeTextMaxSize { get; set; }
    public bool supportRichText { get; set; } = true;
    public float lineSpacing { get; set; } = 1f;
  }

  public class Image : Graphic {
    public enum Type { Simple, Sliced, Tiled, Filled }
    public Sprite sprite { get; set; }
    public Type type { get; set; }
    public bool preserveAspect { get; set; }
  }

  public class RawImage : Graphic {
    public Texture texture { get; set; }
  }

  public struct ColorBlock {
    public Color normalColor { get; set; }
    public Color highlightedColor { get; set; }
    public Color pressedColor { get; set; }
    public Color disabledColor { get; set; }
    public float fadeDuration { get; set; }
  }

  public class Selectable : Behaviour {
    public bool interactable { get; set; } = true;
    public Graphic targetGraphic { get; set; }
    public ColorBlock colors { get; set; }
    public bool IsInteractable() => interactable && enabled;
  }

  public class Button : Selectable {
    public class ButtonClickedEvent : UnityEvent {}
    /// <summary>
    /// Nothing in this stub ever invokes onClick, because Button handles no pointer or submit
    /// event, whereas Unity's Button invokes it itself when clicked or submitted.
    /// </summary>
    public ButtonClickedEvent onClick { get; } = new();
  }

  public class InputField : Selectable {
    /// <summary>
    /// Only two content types exist here; IntegerNumber keeps the value 2 it has in Unity.
    /// </summary>
    public enum ContentType { Standard, IntegerNumber = 2 }
    internal static InputField focused;
    string _text = "";
    Graphic _placeholder;

    // The field shows its text in its Text component, and its placeholder only while empty.
    public string text {
      get => _text;
      // The setter stores characterLimit and contentType but never applies them, whereas Unity's
      // setter cuts the text to the limit and validates it by content type.
      set {
        _text = value ?? "";
        if (!(textComponent is null)) textComponent.text = _text;
        if (!(_placeholder is null)) _placeholder.enabled = _text.Length == 0;
      }
    }

    public Graphic placeholder {
      get => _placeholder;
      set { _placeholder = value; text = _text; }
    }

    public Text textComponent { get; set; }
    public int characterLimit { get; set; }
    public ContentType contentType { get; set; }
    /// <summary>
    /// This only records the field as focused, whereas Unity's ActivateInputField selects the field
    /// and starts editing on its next update.
    /// </summary>
    public void ActivateInputField() => focused = this;
  }

  public class Shadow : Behaviour {
    public Color effectColor { get; set; }
    public Vector2 effectDistance { get; set; }
  }

  public class Outline : Shadow {}

  public class Mask : Behaviour {
    public bool showMaskGraphic { get; set; } = true;
  }

  public class CanvasScaler : Behaviour {
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
    public ScaleMode uiScaleMode { get; set; }
    public ScreenMatchMode screenMatchMode { get; set; }
    public float matchWidthOrHeight { get; set; }
    public Vector2 referenceResolution { get; set; }
  }

  public class GraphicRaycaster : Behaviour {}

  public abstract class HorizontalOrVerticalLayoutGroup : Behaviour {
    public float spacing { get; set; }
    public TextAnchor childAlignment { get; set; }
    public bool childControlWidth { get; set; }
    public bool childControlHeight { get; set; }
    public bool childForceExpandWidth { get; set; }
    public bool childForceExpandHeight { get; set; }
    public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
  }

  public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup {}
  public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup {}

  public class GridLayoutGroup : Behaviour {
    public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
    public Vector2 cellSize { get; set; }
    public Vector2 spacing { get; set; }
    public Constraint constraint { get; set; }
    public int constraintCount { get; set; }
    public TextAnchor childAlignment { get; set; }
  }

  public class LayoutElement : Behaviour {
    public float minWidth { get; set; }
    public float preferredWidth { get; set; }
    public float flexibleWidth { get; set; }
  }
}
