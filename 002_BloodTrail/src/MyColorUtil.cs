/*
 * Produces ARGB colors as ints for particles: either a fixed seven-color cycle picked by step, or
 * a random fully saturated hue converted from HSV.
 */
using System;

public static class MyColorUtil
{
    private static readonly int[] RainbowColors = new int[]
    {
        unchecked((int)0xFFFF0000), // Red
        unchecked((int)0xFFFF7F00), // Orange
        unchecked((int)0xFFFFFF00), // Yellow
        unchecked((int)0xFF00FF00), // Green
        unchecked((int)0xFF0000FF), // Blue
        unchecked((int)0xFF4B0082), // Indigo
        unchecked((int)0xFF8B00FF)  // Violet/Purple
    };

    public static int GetRainbowColor(int step, bool shouldExtend)
    {
        // Division runs before the modulo, so with shouldExtend each color lasts ten steps: step
        // 25 gives 25 / 10 = 2, then 2 % 7 = 2. A negative step would give a negative index, so
        // step must be zero or more.
        int colorIndex = step / (shouldExtend ? 10 : 1) % RainbowColors.Length;
        return RainbowColors[colorIndex];
    }

    private static readonly Random RAND = new Random();

    public static int ConfettiColor()
    {
        var hue = RAND.NextDouble() * 360.0;
        return HsvToArgb(hue, 1.0, 1.0);
    }

    /// <summary>
    /// Six-sector HSV conversion. For hue 90 with saturation and value 1: hi = 1, f = 0.5, v = 255,
    /// p = 0, q = 127, giving r 127, g 255, b 0.
    /// </summary>
    private static int HsvToArgb(double hue, double saturation, double value)
    {
        int hi = Convert.ToInt32(Math.Floor(hue / 60.0)) % 6;

        double f = hue / 60.0 - Math.Floor(hue / 60.0);

        value *= 255.0;
        int v = (int)value;
        int p = (int)(value * (1.0 - saturation));
        int q = (int)(value * (1.0 - f * saturation));
        int t = (int)(value * (1.0 - (1.0 - f) * saturation));

        int r, g, b;

        switch (hi)
        {
            case 0: r = v; g = t; b = p; break;
            case 1: r = q; g = v; b = p; break;
            case 2: r = p; g = v; b = t; break;
            case 3: r = p; g = q; b = v; break;
            case 4: r = t; g = p; b = v; break;
            default: r = v; g = p; b = q; break;
        }

        return unchecked((int)0xFF000000 |
                        (r << 16) |
                        (g << 8) |
                        (b << 0));
    }

}
