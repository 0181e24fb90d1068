/*
 * Adds a recommendation dock to the game HUD. A Harmony postfix on HUD.Awake hands each new HUD to
 * the plugin, and the component builds its UI lazily once a HUD text with a font exists. Every
 * quarter second it asks the plugin whether to show, fetches up to four rows, sizes and docks the
 * panel beside native top-left elements, and fills the rows. Any build or paint exception is
 * reported to the plugin and disables the component.
 */
using System.Collections.Generic; using System; using UnityEngine; using UnityEngine.UI; using TMPro; using RoR2.UI; using HarmonyLib;
namespace BeginnerBuilds {
 [HarmonyPatch(typeof(HUD),"Awake")]
 internal static class NativeHudPatch{
  static void Postfix(HUD __instance){if(Plugin.Instance)Plugin.Instance.AttachNativeHud(__instance);}  
 }
 /// <summary>Native-style top advice dock anchored below the survivor portrait/card.</summary>
 public sealed class NativeAdviceHud:MonoBehaviour {
  sealed class Row{public RectTransform Root;public Image Icon,Accent;public TextMeshProUGUI Name,Detail,Loading;}
  readonly List<Row>rows=new List<Row>();HUD hud;RectTransform root;Image background;TextMeshProUGUI title,footer;float nextPaint;TextMeshProUGUI template;
  /// <summary>
  /// Reports the dock position and scale, a hidden notice when docking found no room, or a
  /// not-built notice before Build succeeds.
  /// </summary>
  internal string PlacementStatus{get{return root?(dockVisible?"位置="+root.anchoredPosition+"，缩放="+root.localScale.x:"空间不足，推荐条暂时隐藏；F2可查看"):"尚未建立";}}internal void Initialize(HUD value){hud=value;}
  RectTransform Box(string name,Transform parent){var g=new GameObject(name,typeof(RectTransform));g.transform.SetParent(parent,false);var r=(RectTransform)g.transform;r.anchorMax=r.anchorMin=new Vector2(0,1);r.pivot=new Vector2(0,1);return r;}
  void Place(RectTransform r,float x,float y,float w,float h){r.anchoredPosition=new Vector2(x,-y);r.sizeDelta=new Vector2(w,h);}
  Image Image(string name,Transform parent,float x,float y,float w,float h,Color color){var r=Box(name,parent);Place(r,x,y,w,h);var i=r.gameObject.AddComponent<Image>();i.color=color;i.raycastTarget=false;return i;}
  /// <summary>
  /// Copies the template's font so new labels match the game's; auto-sizing may shrink text by at
  /// most two points, after which overflow is cut with an ellipsis.
  /// </summary>
  TextMeshProUGUI Text(string name,Transform parent,float x,float y,float w,float h,float size,Color color){var r=Box(name,parent);Place(r,x,y,w,h);var t=r.gameObject.AddComponent<HGTextMeshProUGUI>();if(template){t.font=template.font;t.fontSharedMaterial=template.fontSharedMaterial;}t.fontSize=size;t.fontSizeMin=size-2;t.fontSizeMax=size;t.enableAutoSizing=true;t.alignment=TextAlignmentOptions.Left;t.enableWordWrapping=false;t.overflowMode=TextOverflowModes.Ellipsis;t.color=color;t.richText=false;t.raycastTarget=false;t.text="";return t;}
  /// <summary>
  /// Returns false without building when there is no HUD container or no template with a font, so
  /// LateUpdate retries; the CanvasGroup keeps the dock from catching clicks.
  /// </summary>
  bool Build(){if(!hud||!hud.mainContainer)return false;template=hud.GetComponentInChildren<HGTextMeshProUGUI>(true);if(!template)template=hud.GetComponentInChildren<TextMeshProUGUI>(true);if(!template||!template.font)return false;rows.Clear();root=Box("BeginnerBuilds_AdviceHUD",hud.mainContainer.transform);var group=root.gameObject.AddComponent<CanvasGroup>();group.interactable=false;group.blocksRaycasts=false;background=root.gameObject.AddComponent<Image>();background.raycastTarget=false;background.color=Color.clear;
   title=Text("Title",root,12,4,330,24,15,new Color(.83f,.83f,.79f));footer=Text("Shortcuts",root,12,0,330,20,12,new Color(.7f,.7f,.66f));
   // Four rows are built up front; the loading label shares the icon's rect so it stands in while
   // the sprite is absent.
   for(int i=0;i<4;i++){var r=new Row{Root=Box("Recommendation_"+i,root)};r.Accent=Image("Quality",r.Root,0,8,2,28,Color.white);r.Icon=Image("GameIcon",r.Root,10,4,36,36,Color.white);r.Icon.preserveAspect=true;r.Name=Text("Name",r.Root,56,1,264,24,16,Color.white);r.Detail=Text("Context",r.Root,56,25,264,17,11,new Color(.76f,.76f,.72f));r.Loading=Text("Loading",r.Root,10,4,36,36,14,new Color(.7f,.7f,.67f));r.Loading.alignment=TextAlignmentOptions.Center;r.Loading.text="…";rows.Add(r);}
   return true;
  }
  void LateUpdate(){
   if(!Plugin.Instance||!Plugin.Instance.isActiveAndEnabled){if(root)root.gameObject.SetActive(false);return;}
   // Build is retried every half second; on success nextPaint is reset so the first paint runs in
   // the same frame.
   if(!root&&Time.unscaledTime>=nextPaint){nextPaint=Time.unscaledTime+.5f;try{if(!Build())return;nextPaint=0;}catch(Exception ex){Plugin.Instance.NativeHudFailure(ex);enabled=false;return;}}
   if(!root)return;if(!Plugin.Instance.NativeHudVisible(hud)){root.gameObject.SetActive(false);return;}if(Time.unscaledTime<nextPaint)return;nextPaint=Time.unscaledTime+.25f;try{Paint();root.gameObject.SetActive(dockVisible);}catch(Exception ex){Plugin.Instance.NativeHudFailure(ex);root.gameObject.SetActive(false);enabled=false;}
  }
  readonly Vector3[]corners=new Vector3[4];bool dockVisible=true;
  /// <summary>
  /// Returns the target's box in the parent's space, measured from its top-left corner with y
  /// growing downward: with the parent top at 540, an element spanning 500 to 460 gives yMin 40 and
  /// yMax 80.
  /// </summary>
  Rect Bounds(RectTransform target){target.GetWorldCorners(corners);var parent=(RectTransform)root.parent;Vector3 a=parent.InverseTransformPoint(corners[0]);float x0=a.x,x1=a.x,y0=a.y,y1=a.y;for(int i=1;i<4;i++){Vector3 p=parent.InverseTransformPoint(corners[i]);x0=Mathf.Min(x0,p.x);x1=Mathf.Max(x1,p.x);y0=Mathf.Max(y0,p.y);y1=Mathf.Min(y1,p.y);}var parentRect=parent.rect;return Rect.MinMaxRect(x0-parentRect.xMin,parentRect.yMax-y0,x1-parentRect.xMin,parentRect.yMax-y1);}
  /// <summary>
  /// Manual mode anchors and pivots at (X, 1-Y), so Y counts down from the top. Auto mode starts
  /// from parent fractions: a 1920 by 1080 parent gives x 105.6, y 172.8, right edge 285.6 and
  /// portrait bottom 799.2.
  /// </summary>
  void Dock(float height){var plugin=Plugin.Instance;if(!plugin.NativeHudAutoDock){dockVisible=true;Vector2 p=new Vector2(plugin.NativeHudX,1-plugin.NativeHudY);root.anchorMin=root.anchorMax=root.pivot=p;root.anchoredPosition=Vector2.zero;root.localScale=Vector3.one*plugin.NativeHudScale;return;}var parent=(RectTransform)root.parent;float width=parent.rect.width,parentHeight=parent.rect.height;float x=width*.055f,y=parentHeight*.16f,right=x+180,portraitBottom=parentHeight*.74f;
   if(hud.moneyText&&hud.moneyText.gameObject.activeInHierarchy){Rect bounds=Bounds(hud.moneyText.GetComponent<RectTransform>());x=bounds.xMin;y=Mathf.Max(y,bounds.yMax);right=Mathf.Max(right,bounds.xMax);}
   foreach(GameObject coin in new[]{hud.lunarCoinContainer,hud.voidCoinContainer}){if(coin!=null&&coin.activeInHierarchy){var rt=coin.GetComponent<RectTransform>();if(rt!=null){Rect bounds=Bounds(rt);y=Mathf.Max(y,bounds.yMax);}}}
   // Cash, Void coins and Lunar coins live on one native top-left group.  The
   // safe start is the native element bottom, not a fixed resolution offset.
   float startY=y;
   // Ally cards widen and lower the avoided region; y now includes them while startY stays just
   // below the currency group, and zero-sized cards are ignored.
   if(hud.allyCardManager)foreach(var card in hud.allyCardManager.GetComponentsInChildren<AllyCardController>()){if(card&&card.gameObject.activeInHierarchy&&card.rectTransform){Rect bounds=Bounds(card.rectTransform);if(bounds.width>0&&bounds.height>0){x=Mathf.Min(x,bounds.xMin);y=Mathf.Max(y,bounds.yMax);right=Mathf.Max(right,bounds.xMax);}}}
   // Never use the shield/health pair as a safe left dock; only its top edge is
   // a boundary for a bottom-left survivor portrait.
   if(hud.healthBar){Rect bounds=Bounds(hud.healthBar.GetComponent<RectTransform>());if(bounds.yMin>parentHeight*.5f)portraitBottom=Mathf.Min(portraitBottom,bounds.yMin-16);}
   // Visibility, position and scale all come from this call; when it reports not visible, the root
   // is left where it was.
   var result=HudDockLayout.Place(width,parentHeight,x,startY,y,right,portraitBottom,NativeHudLayout.Width,height,plugin.NativeHudScale);
   dockVisible=result.Visible;if(!dockVisible)return;
   root.anchorMax=root.anchorMin=root.pivot=new Vector2(0,1);root.anchoredPosition=new Vector2(result.X,-result.Y);root.localScale=Vector3.one*result.Scale;
  }
  /// <summary>
  /// Height is 54 plus 46 per row, capped at four: three rows give 192, and the footer then sits at
  /// 170.
  /// </summary>
  void Paint(){var plugin=Plugin.Instance;var items=plugin.NativeHudRows();int count=Math.Min(rows.Count,items.Count);float height=NativeHudLayout.Height(count);root.sizeDelta=new Vector2(NativeHudLayout.Width,height);Dock(height);
   background.color=new Color(.045f,.045f,.04f,plugin.NativeHudOpacity);title.text="下一件推荐 · "+plugin.NativeHudRole;Place(footer.rectTransform,12,height-22,330,20);footer.text="F2 详细配装     F3 隐藏";
   // Row i starts 28 + 46i down; unused rows are hidden rather than destroyed so they can reappear
   // when more items arrive.
   for(int i=0;i<rows.Count;i++){var row=rows[i];row.Root.gameObject.SetActive(i<count);if(i>=count)continue;var item=items[i];Place(row.Root,12,28+i*NativeHudLayout.RowHeight,328,NativeHudLayout.RowHeight);row.Icon.sprite=item.Icon;row.Icon.enabled=item.Icon!=null;row.Accent.color=item.Color;row.Loading.gameObject.SetActive(item.Icon==null);row.Loading.text=item.IconState;row.Name.text=item.Name;row.Name.color=new Color(.92f,.92f,.87f);row.Detail.text=item.Detail;}
  }
  /// <summary>
  /// The dock is parented to the HUD container rather than to this component, so it is destroyed
  /// explicitly and the plugin is told to drop its reference.
  /// </summary>
  void OnDestroy(){if(root)UnityEngine.Object.Destroy(root.gameObject);if(Plugin.Instance)Plugin.Instance.ForgetNativeHud(this);}
 }
 /// <summary>
 /// One display row; a null Icon makes the row show IconState in place of the sprite.
 /// </summary>
 public sealed class NativeHudItem{public Sprite Icon;public string Name,Detail,IconState;public Color Color;}
 /// <summary>Pure HUD geometry for the advice dock.</summary>
 public static class NativeHudLayout{public const float Width=352;public const float RowHeight=46;public static float Height(int rows){return 54+Math.Max(0,Math.Min(4,rows))*RowHeight;}}
}
