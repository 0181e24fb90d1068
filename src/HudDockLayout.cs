/*
 * Picks a docking spot and scale for a panel: either below the header and allies area or beside
 * the allies, with a 12-pixel margin. Invalid or non-finite input, or a scale under 0.7, gives a
 * default (hidden) result.
 */
using System;

namespace BeginnerBuilds {
  public static class HudDockLayout {
    public static HudDockResult Place(float width,float height,float left,float headerBottom,float alliesBottom,float alliesRight,float lowerLimit,float panelWidth,float panelHeight,float desiredScale) {
      foreach(float value in new[]{width,height,left,headerBottom,alliesBottom,alliesRight,lowerLimit,panelWidth,panelHeight,desiredScale}) if(float.IsNaN(value)||float.IsInfinity(value))return default(HudDockResult);
      if(width<=24||height<=24||panelWidth<=0||panelHeight<=0)return default(HudDockResult);
      float scale=Math.Max(.7f,Math.Min(1.5f,desiredScale));float limit=Math.Min(height-12,lowerLimit),belowX=Math.Max(12,left),belowY=Math.Max(12,Math.Max(headerBottom,alliesBottom)+12);
      float besideX=Math.Max(12,alliesRight+12),besideY=Math.Max(12,headerBottom+12);
      float belowScale=Math.Min(scale,Math.Min((width-12-belowX)/panelWidth,(limit-belowY)/panelHeight));
      float besideScale=Math.Min(scale,Math.Min((width-12-besideX)/panelWidth,(limit-besideY)/panelHeight));
      // Beside is used when only it fits at full scale, or when neither fits and it allows a
      // larger scale. Ties favor below.
      bool beside=belowScale<scale&&besideScale>=scale||(belowScale<scale&&besideScale<scale)&&besideScale>belowScale;float final=beside?besideScale:belowScale;
      if(final<.7f)return default(HudDockResult);
      return new HudDockResult{X=beside?besideX:belowX,Y=beside?besideY:belowY,Scale=final,Beside=beside,Visible=true};
    }
  }
}
