/*
 * Scales a 1280×760 menu to fit inside 40 pixels of margin, never going below 0.1.
 */
using System;

namespace BeginnerBuilds {
  public static class LayoutRules {
    public static float FitMenu(float width,float height,float desired){float available=Math.Min((width-40)/1280,(height-40)/760);return Math.Min(NumericRules.FiniteClamp(desired,.85f,1.25f,1),Math.Max(.1f,available));}
  }
}
