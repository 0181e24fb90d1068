// Stand-in for the game's UI (RoR2.UI): the HUD list with the elements the plugin reads, the game's
// text label, the command picker panel with its button allocator, buttons and tooltips.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.UI {
  public class HGTextMeshProUGUI : TextMeshProUGUI { }
  public class MPButton : Button { }
  public class MoneyText : MonoBehaviour { }
  public class HealthBar : MonoBehaviour { }
  public class AllyCardManager : MonoBehaviour { }
  public class AllyCardController : MonoBehaviour { public RectTransform rectTransform { get { return (RectTransform)transform; } } }

  /// <summary>A tooltip shows overrideBodyText when set, else the body token's string.</summary>
  public class TooltipProvider : MonoBehaviour {
    public string titleToken, bodyToken, overrideBodyText;
  }

  public class HUD : MonoBehaviour {
    static readonly List<HUD> instances = new List<HUD>();
    public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = new ReadOnlyCollection<HUD>(instances);
    public GameObject mainContainer, lunarCoinContainer, voidCoinContainer, scoreboardPanel, targetBodyObject;
    public MoneyText moneyText;
    public AllyCardManager allyCardManager;
    public HealthBar healthBar;
    public LocalUser localUserViewer;
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake() { instances.Add(this); }
    void OnDestroy() { instances.Remove(this); }
  }

  public class UIElementAllocator<T> where T : Component {
    readonly List<T> list = new List<T>();
    public ReadOnlyCollection<T> elements { get; private set; }
    public UIElementAllocator() { elements = new ReadOnlyCollection<T>(list); }
    internal void Add(T element) { list.Add(element); }
    internal void Clear() { foreach (T e in list) if (e) Object.Destroy(e.gameObject); list.Clear(); }
  }

  /// <summary>One button an option, labelled with the pickup's name, interactable when available.</summary>
  public class PickupPickerPanel : MonoBehaviour {
    public PickupPickerController pickerController;
    readonly UIElementAllocator<MPButton> buttonAllocator = new UIElementAllocator<MPButton>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPickupOptions(PickupPickerController.Option[] options) {
      buttonAllocator.Clear();
      for (int i = 0; i < options.Length; i++) {
        int index = i;
        var def = PickupCatalog.GetPickupDef(options[i].pickup.pickupIndex);
        var go = new GameObject("ChoiceButton", typeof(RectTransform));
        go.transform.SetParent(transform, false);
        go.AddComponent<Image>();
        var button = go.AddComponent<MPButton>();
        button.interactable = options[i].available;
        button.onClick.AddListener(() => pickerController.Choose(index));
        var tooltip = go.AddComponent<TooltipProvider>();
        tooltip.titleToken = def?.nameToken;
        tooltip.bodyToken = def?.pickupToken;
        var label = new GameObject("Label", typeof(RectTransform));
        label.transform.SetParent(go.transform, false);
        label.AddComponent<HGTextMeshProUGUI>().text = Language.GetString(def?.nameToken ?? "");
        buttonAllocator.Add(button);
      }
    }
  }
}
