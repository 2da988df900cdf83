// Stand-in for the host's unit types (Solribex.Mathematics): values with the conversions the module uses.
namespace Solribex.Mathematics.Model.Dimensions
{
    using Solribex.Mathematics.Model.Dimensions.Speed;

    public readonly record struct Percent(float Value);

    public static class Conversion
    {
        public static MetrePerSecond ToMetrePerSecond(KilometrePerHour velocidade) => new(velocidade.Value / 3.6f);
    }
}

namespace Solribex.Mathematics.Model.Dimensions.Length
{
    public readonly record struct Metre(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Speed
{
    public readonly record struct KilometrePerHour(float Value)
    {
        public MetrePerSecond ToMetrePerSecond() => Conversion.ToMetrePerSecond(this);
    }

    public readonly record struct MetrePerSecond(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Area
{
    public readonly record struct SquareMetre(float Value)
    {
        public Hectare ToHectare() => new(Value / 10_000f);
    }

    public readonly record struct Hectare(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Time
{
    public readonly record struct Second(float Value) : IComparable<Second>
    {
        public static Second operator +(Second a, Second b) => new(a.Value + b.Value);
        public static bool operator >(Second a, Second b) => a.Value > b.Value;
        public static bool operator <(Second a, Second b) => a.Value < b.Value;
        public int CompareTo(Second other) => Value.CompareTo(other.Value);
    }

    public readonly record struct Minute(float Value);

    public readonly record struct Millisecond(float Value);
}
