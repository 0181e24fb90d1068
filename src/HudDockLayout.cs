using System;

namespace BeginnerBuilds {
  public static class HudDockLayout {
    public static HudDockResult Place(float width,float height,float left,float headerBottom,float alliesBottom,float alliesRight,float lowerLimit,float panelWidth,float panelHeight,float desiredScale) {
      // Any non-finite input hides the panel, because default(HudDockResult) has Visible false.
      foreach(float value in new[]{width,height,left,headerBottom,alliesBottom,alliesRight,lowerLimit,panelWidth,panelHeight,desiredScale}) if(float.IsNaN(value)||float.IsInfinity(value))return default(HudDockResult);
      if(width<=24||height<=24||panelWidth<=0||panelHeight<=0)return default(HudDockResult);
      // Scale is clamped to 0.7..1.5 and a 12 px margin is kept on every side. The first slot sits
      // below the header and allies, and the second sits to the right of the allies.
      float scale=Math.Max(.7f,Math.Min(1.5f,desiredScale));float limit=Math.Min(height-12,lowerLimit),below1=Math.Max(12,left),top1=Math.Max(12,Math.Max(headerBottom,alliesBottom)+12);
      float right2=Math.Max(12,alliesRight+12),top2=Math.Max(12,headerBottom+12);
      float below=Math.Min(scale,Math.Min((width-12-below1)/panelWidth,(limit-top1)/panelHeight));
      float right=Math.Min(scale,Math.Min((width-12-right2)/panelWidth,(limit-top2)/panelHeight));
      // The side slot is chosen only when the below slot cannot reach the full scale and the side
      // slot either reaches it or fits larger. Otherwise the panel goes below.
      bool beside=below<scale&&right>=scale||(below<scale&&right<scale)&&right>below;float final=beside?right:below;
      // A slot that fits only under 0.7 is hidden instead of shrunk further.
      if(final<.7f)return default(HudDockResult);
      return new HudDockResult{X=beside?right2:below1,Y=beside?top2:top1,Scale=final,Beside=beside,Visible=true};
    }
  }
}
