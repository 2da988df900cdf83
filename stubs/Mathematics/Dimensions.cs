// Stand-in for the host's unit types (Solribex.Mathematics): values with the conversions the module uses.
namespace Solribex.Mathematics.Model.Dimensions
{
    public readonly record struct Percent(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Length
{
    public readonly record struct Metre(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions.Speed
{
    public readonly record struct KilometrePerHour(float Value);

    public readonly record struct MetrePerSecond(float Value);
}

namespace Solribex.Mathematics.Model.Dimensions
{
    using Solribex.Mathematics.Model.Dimensions.Speed;

    public static class Conversion
    {
        public static MetrePerSecond ToMetrePerSecond(KilometrePerHour velocidade) => new(velocidade.Value / 3.6f);
    }
}
