// Replaces the Q42.HueApi client package for this project: an RGB colour, and its conversion
// to the CIE xy that a Hue light takes.
using System;

namespace Q42.HueApi.ColorConverters
{
    public class RGBColor
    {
        internal readonly double R, G, B;

        // Each from 0 to 255.
        public RGBColor(int red, int green, int blue) : this(red / 255.0, green / 255.0, blue / 255.0)
        {
        }

        // Each from 0 to 1.
        public RGBColor(double red, double green, double blue)
        {
            R = red;
            G = green;
            B = blue;
        }
    }
}

namespace Q42.HueApi.ColorConverters.Original
{
    public static class LightCommandExtensions
    {
        // sRGB to CIE xy. Black has no chromaticity: it gets the white point, as any grey does.
        public static LightCommand SetColor(this LightCommand command, RGBColor color)
        {
            double r = Linear(color.R), g = Linear(color.G), b = Linear(color.B);
            double X = r * 0.4124 + g * 0.3576 + b * 0.1805;
            double Y = r * 0.2126 + g * 0.7152 + b * 0.0722;
            double Z = r * 0.0193 + g * 0.1192 + b * 0.9505;
            double sum = X + Y + Z;
            command.ColorCoordinates = sum > 0
                ? new[] { Math.Round(X / sum, 4), Math.Round(Y / sum, 4) }
                : new[] { 0.3127, 0.3290 };
            return command;
        }

        // Undoes the sRGB gamma.
        private static double Linear(double value)
        {
            return value > 0.04045 ? Math.Pow((value + 0.055) / 1.055, 2.4) : value / 12.92;
        }
    }
}
