// Stand-in for the host's drawing types (Solribex.Mathematics): colours, paints, colour ranges and legends.
namespace Solribex.Mathematics.Model.Drawing;

public readonly record struct Color(byte R, byte G, byte B, byte A = 255)
{
    public static Color FromArgb(byte a, byte r, byte g, byte b) => new(r, g, b, a);
}

public readonly record struct Paint(float Largura, Color Color);

public sealed record ColorRange(Color Color, Paint Paint, float StartRange, float EndRange);

public interface Legend
{
    Color GetColor(float value);

    IEnumerable<ColorRange> GetRanges();
}

public interface LegendWithPaint : Legend
{
    Paint GetPaint(float value);
}
