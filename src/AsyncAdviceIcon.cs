using System; using UnityEngine; using UnityEngine.UI; using TMPro;
namespace BeginnerBuilds {
 /// <summary>Polls a sprite source and shows the sprite once it is available.</summary>
 public sealed class AsyncAdviceIcon:MonoBehaviour {
  internal Func<Sprite>Resolve;internal Image Image;internal TextMeshProUGUI Loading;float next;
  /// <summary>
  /// Polls at most every 0.2 s of unscaled time, so it keeps updating while the game is paused. A
  /// null sprite hides the image and shows the loading marker.
  /// </summary>
  void Update(){if(Time.unscaledTime<next||Resolve==null)return;next=Time.unscaledTime+.2f;Sprite s=Resolve();Image.sprite=s;Image.enabled=s!=null;if(Loading)Loading.gameObject.SetActive(s==null);}
 }
}
