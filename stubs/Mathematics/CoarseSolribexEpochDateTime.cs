// Stand-in for the host's date types (Solribex.Mathematics): a local date and time, to the second or exact.
using Solribex.Mathematics.Model.Dimensions.Time;

namespace Solribex.Mathematics.Model.TimeDate;

public readonly record struct Year(int Value)
{
    public override string ToString() => Value.ToString();
}

public readonly record struct CoarseSolribexEpochDateTime(DateTime Valor)
{
    public static CoarseSolribexEpochDateTime Now => FromDateTime(DateTime.Now);

    public static CoarseSolribexEpochDateTime FromDateTime(DateTime dataHora) =>
        new(new DateTime(dataHora.Ticks - dataHora.Ticks % TimeSpan.TicksPerSecond, dataHora.Kind));

    public int Day => Valor.Day;
    public int Month => Valor.Month;
    public Year Year => new(Valor.Year);
    public int Hour => Valor.Hour;
    public int Minute => Valor.Minute;

    public static Second operator -(CoarseSolribexEpochDateTime a, CoarseSolribexEpochDateTime b) =>
        new((float)(a.Valor - b.Valor).TotalSeconds);

    public override string ToString() => Valor.ToString("yyyy-MM-dd HH:mm:ss");
}

/// <summary>An exact instant, as the GPS stamps its fixes.</summary>
public readonly record struct SolribexEpochDateTime(DateTime Valor)
{
    public DateTime ToLocalDateTime() => Valor.ToLocalTime();
}
