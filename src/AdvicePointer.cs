/*
 * Draws a fixed two-tone arrow from raw mesh: a dark quad, then a smaller light quad over it, at
 * set local coordinates that ignore the rect size.
 */
using UnityEngine; using UnityEngine.UI;
namespace BeginnerBuilds {
 /// <summary>Two-tone arrow pointer graphic.</summary>
 public sealed class AdvicePointer:MaskableGraphic {
  protected override void OnPopulateMesh(VertexHelper v){v.Clear();var dark=new Color32(15,15,15,255);var light=new Color32(245,245,238,255);Quad(v,dark,0,0,0,-25,7,-18,18,-18);Quad(v,light,2,-4,2,-20,7,-15,13,-16);}
  /// <summary>
  /// Offsetting by currentVertCount keeps each quad's two fan triangles on its own four vertices.
  /// </summary>
  static void Quad(VertexHelper v,Color32 color,float ax,float ay,float bx,float by,float cx,float cy,float dx,float dy){int i=v.currentVertCount;v.AddVert(new Vector3(ax,ay),color,Vector2.zero);v.AddVert(new Vector3(bx,by),color,Vector2.zero);v.AddVert(new Vector3(cx,cy),color,Vector2.zero);v.AddVert(new Vector3(dx,dy),color,Vector2.zero);v.AddTriangle(i,i+1,i+2);v.AddTriangle(i,i+2,i+3);}
 }
}
