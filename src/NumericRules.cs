using System;
namespace BeginnerBuilds{public static class NumericRules{public static float FiniteClamp(float value,float min,float max,float fallback){return float.IsNaN(value)||float.IsInfinity(value)?fallback:Math.Max(min,Math.Min(max,value));}}}
