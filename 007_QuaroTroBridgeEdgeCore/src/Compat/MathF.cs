// Compat: System.MathF for .NET Framework 4.8 (arrived in .NET Core 2.0), the members called here.
namespace System;

public static class MathF
{
    public const float PI = (float)Math.PI;

    public static float Abs(float x) => Math.Abs(x);
    public static float Ceiling(float x) => (float)Math.Ceiling(x);
    public static float Floor(float x) => (float)Math.Floor(x);
    public static float Max(float x, float y) => Math.Max(x, y);
    public static float Min(float x, float y) => Math.Min(x, y);
    public static float Round(float x) => (float)Math.Round(x);
    public static float Round(float x, int digits) => (float)Math.Round(x, digits);
    public static float Sqrt(float x) => (float)Math.Sqrt(x);
}
