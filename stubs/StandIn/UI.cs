// Stand-in for the engine's UI (UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems, Canvas)
// and TextMeshPro (TMPro): the controls keep their state and fire their events; clicks and typing that
// the host queues reach their targets through the current EventSystem's input module. Nothing is
// raycast or rendered.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine {
  public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
  public sealed class Canvas : Behaviour {
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
    /// <summary>ScaleWithScreenSize: the width and height ratios blended in log space by matchWidthOrHeight.</summary>
    public float scaleFactor {
      // Unity's scaleFactor can be set and is written by CanvasScaler as it updates; here it is
      // worked out on each read, and constant pixel or physical size gives 1. Example: a 1920 by
      // 1080 screen against 800 by 600 with match 0 gives 2.4.
      get {
        var scaler = GetComponent<UI.CanvasScaler>();
        if (!scaler || scaler.uiScaleMode != UI.CanvasScaler.ScaleMode.ScaleWithScreenSize || scaler.referenceResolution.x <= 0 || scaler.referenceResolution.y <= 0) return 1;
        double w = Math.Log(Screen.width / scaler.referenceResolution.x, 2), h = Math.Log(Screen.height / scaler.referenceResolution.y, 2);
        return (float)Math.Pow(2, w + (h - w) * scaler.matchWidthOrHeight);
      }
    }
  }
  public sealed class CanvasGroup : Behaviour {
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
  }
}

namespace UnityEngine.Events {
  public delegate void UnityAction();
  public delegate void UnityAction<T0>(T0 arg0);
  public class UnityEvent {
    readonly List<UnityAction> listeners = new List<UnityAction>();
    public void AddListener(UnityAction call) { listeners.Add(call); }
    public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
  }
  public class UnityEvent<T0> {
    readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
    public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
    public void Invoke(T0 arg0) { foreach (var call in listeners.ToArray()) call(arg0); }
  }
}

namespace UnityEngine.UI {
  public sealed class VertexHelper {
    public readonly List<Vector3> Positions = new List<Vector3>();
    public int currentVertCount { get { return Positions.Count; } }
    public void Clear() { Positions.Clear(); }
    public void AddVert(Vector3 position, Color32 color, Vector2 uv0) { Positions.Add(position); }
    // Nothing is rendered, so the triangles are not kept.
    public void AddTriangle(int a, int b, int c) { }
  }
  public class Graphic : MonoBehaviour {
    /// <summary>The mesh built by OnPopulateMesh when the graphic was last enabled.</summary>
    public readonly VertexHelper Mesh = new VertexHelper();
    public Color color { get; set; } = Color.white;
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform { get { return (RectTransform)transform; } }
    /// <summary>
    /// Unity rebuilds a graphic's mesh later, during the canvas update, not inside OnEnable; this
    /// stub builds it at once into Mesh, a field Unity's Graphic does not have.
    /// </summary>
    protected virtual void OnEnable() { OnPopulateMesh(Mesh); }
    protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
  }
  public class MaskableGraphic : Graphic { }
  public class Image : MaskableGraphic {
    public Sprite sprite { get; set; }
    public bool preserveAspect { get; set; }
  }
  public struct ColorBlock { public Color normalColor, highlightedColor, pressedColor, selectedColor; }
  public struct Navigation {
    public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
    public Mode mode;
  }
  public class Selectable : MonoBehaviour {
    public bool interactable { get; set; } = true;
    public Graphic targetGraphic { get; set; }
    public ColorBlock colors { get; set; }
    public Navigation navigation { get; set; }
    internal virtual void Click() { }
  }
  public class Button : Selectable {
    public class ButtonClickedEvent : UnityEvent { }
    public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    internal override void Click() { onClick.Invoke(); }
  }
  public class Slider : Selectable {
    public class SliderEvent : UnityEvent<float> { }
    float current;
    public SliderEvent onValueChanged { get; } = new SliderEvent();
    public float minValue { get; set; }
    public float maxValue { get; set; } = 1;
    public RectTransform fillRect { get; set; }
    public RectTransform handleRect { get; set; }
    /// <summary>Setting clamps to the range and fires onValueChanged when the value changes.</summary>
    public float value {
      get { return current; }
      set { float v = Mathf.Clamp(value, minValue, maxValue); if (v == current) return; current = v; onValueChanged.Invoke(v); }
    }
  }
  public class Scrollbar : Selectable {
    public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
    public Direction direction { get; set; }
    public RectTransform handleRect { get; set; }
  }
  public class ScrollRect : MonoBehaviour {
    public enum MovementType { Unrestricted, Elastic, Clamped }
    public bool horizontal { get; set; }
    public bool vertical { get; set; }
    public MovementType movementType { get; set; }
    public float scrollSensitivity { get; set; }
    public RectTransform viewport { get; set; }
    public RectTransform content { get; set; }
    public Scrollbar verticalScrollbar { get; set; }
    public float verticalNormalizedPosition { get; set; }
  }
  public class RectMask2D : MonoBehaviour { }
  public class GraphicRaycaster : MonoBehaviour { }
  public class LayoutElement : MonoBehaviour { public bool ignoreLayout { get; set; } }
  public class CanvasScaler : MonoBehaviour {
    public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
    public float matchWidthOrHeight { get; set; }
  }
}

namespace UnityEngine.EventSystems {
  public class EventSystem : MonoBehaviour {
    public static EventSystem current { get; set; }
    public bool sendNavigationEvents { get; set; } = true;
    public GameObject currentSelectedGameObject { get; private set; }
    /// <summary>Selecting another object ends the edit of a focused input field, as a deselect does.</summary>
    public void SetSelectedGameObject(GameObject selected) {
      var previous = currentSelectedGameObject ? currentSelectedGameObject.GetComponent<TMPro.TMP_InputField>() : null;
      currentSelectedGameObject = selected;
      if (previous && previous.gameObject != selected) previous.EndEdit();
    }
    void Update() {
      if (current != this) return;
      var module = GetComponent<BaseInputModule>();
      if (module && module.ShouldActivateModule()) module.Process();
    }
  }
  public class BaseInputModule : MonoBehaviour {
    protected EventSystem eventSystem { get { return GetComponent<EventSystem>(); } }
    public virtual bool ShouldActivateModule() { return isActiveAndEnabled; }
    public virtual void Process() { }
  }
  public class StandaloneInputModule : BaseInputModule {
    static GameObject queuedClick;
    static string queuedTyping;
    /// <summary>Host: a left click on this object, delivered by the next module that processes mouse events.</summary>
    public static void QueueClick(GameObject target) { queuedClick = target; }
    /// <summary>Host: text typed into the selected input field; '\n' is Enter and '\b' is Backspace.</summary>
    public static void QueueTyping(string text) { queuedTyping = text; }
    public override void Process() { SendUpdateEventToSelectedObject(); ProcessMouseEvent(); }
    protected bool SendUpdateEventToSelectedObject() {
      if (queuedTyping == null) return false;
      GameObject selected = eventSystem.currentSelectedGameObject;
      var field = selected ? selected.GetComponent<TMPro.TMP_InputField>() : null;
      if (!field || !field.isFocused) return false;
      string text = queuedTyping; queuedTyping = null;
      foreach (char c in text) field.Type(c);
      return true;
    }
    protected void ProcessMouseEvent() {
      GameObject target = queuedClick;
      queuedClick = null;
      if (!target || !target.activeInHierarchy) return;
      eventSystem.SetSelectedGameObject(target);
      var selectable = target.GetComponent<UI.Selectable>();
      if (!selectable || !selectable.isActiveAndEnabled || !selectable.interactable) return;
      for (Transform t = target.transform; t != null; t = t.parent) {
        var group = t.GetComponent<CanvasGroup>();
        if (group && group.enabled && (!group.blocksRaycasts || !group.interactable)) return;
      }
      selectable.Click();
    }
  }
}

namespace TMPro {
  using UnityEngine;
  public enum TextAlignmentOptions { Left, Center, Right, MidlineLeft }
  public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
  [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
  public sealed class TMP_FontAsset : ScriptableObject { }
  public static class TMP_Settings { public static TMP_FontAsset defaultFontAsset { get; set; } }
  public class TMP_Text : UnityEngine.UI.MaskableGraphic {
    public string text { get; set; } = "";
    public TMP_FontAsset font { get; set; }
    public Material fontSharedMaterial { get; set; }
    public float fontSize { get; set; } = 36;
    public float fontSizeMin { get; set; }
    public float fontSizeMax { get; set; }
    public bool enableAutoSizing { get; set; }
    public TextAlignmentOptions alignment { get; set; }
    public bool enableWordWrapping { get; set; } = true;
    public TextOverflowModes overflowMode { get; set; }
    public bool richText { get; set; } = true;
    public FontStyles fontStyle { get; set; }
  }
  public class TextMeshProUGUI : TMP_Text { }
  /// <summary>A text field: a click focuses it with its text selected, typed characters are filtered by
  /// content type and character limit, and Enter ends the edit and fires onEndEdit.</summary>
  public class TMP_InputField : UnityEngine.UI.Selectable {
    public enum ContentType { Standard, IntegerNumber }
    public class SubmitEvent : UnityEngine.Events.UnityEvent<string> { }
    string value = "";
    bool replaceOnType;
    public SubmitEvent onEndEdit { get; } = new SubmitEvent();
    public TMP_Text textComponent { get; set; }
    public RectTransform textViewport { get; set; }
    public ContentType contentType { get; set; }
    public int characterLimit { get; set; }
    public bool customCaretColor { get; set; }
    public Color caretColor { get; set; }
    public Color selectionColor { get; set; }
    public bool isFocused { get; private set; }
    public string text { get { return value; } set { this.value = value ?? ""; if (textComponent) textComponent.text = this.value; } }
    /// <summary>
    /// Only a click focuses the field here; in TextMeshPro, selecting the field through the
    /// EventSystem also activates it.
    /// </summary>
    internal override void Click() { isFocused = true; replaceOnType = true; }
    internal void Type(char c) {
      if (c == '\n') { EndEdit(); return; }
      string next = replaceOnType ? "" : value;
      if (c == '\b') { replaceOnType = false; text = next.Length > 0 ? next.Substring(0, next.Length - 1) : next; return; }
      if (contentType == ContentType.IntegerNumber && !(char.IsDigit(c) || c == '-' && next.Length == 0)) return;
      if (characterLimit > 0 && next.Length >= characterLimit) return;
      replaceOnType = false;
      text = next + c;
    }
    internal void EndEdit() { if (!isFocused) return; isFocused = false; replaceOnType = false; onEndEdit.Invoke(value); }
  }
}
