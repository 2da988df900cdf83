using Solribex.Mathematics.Model.Drawing;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;

/// <summary>
/// Colour legend for dose error, with bands symmetric around zero scaled by the real dose.
/// </summary>
internal sealed class LegendaErroDaDose : LegendWithPaint
{
    private readonly List<ColorRange> _ranges = [];

    public LegendaErroDaDose( float doseReal, List<float> percentages, List<Color> colors ) =>
        ComputeRanges( doseReal, percentages, colors );

    public Color GetColor( float value )
    {
        // Bands share their end points, so a boundary value takes the first band that contains it.
        foreach( var range in _ranges ) if( value >= range.StartRange && value <= range.EndRange ) return range.Color;

        // Values outside every band, including NaN, get this fixed fallback colour.
        return new Color( 255, 0, 255 );
    }

    public Paint GetPaint( float value )
    {
        foreach( var range in _ranges ) if( value >= range.StartRange && value <= range.EndRange ) return new Paint( 1.0f, range.Color );

        return new Paint( 1.0f, new Color( 255, 0, 255 ) );
    }

    public IEnumerable<ColorRange> GetRanges() => _ranges;

    private void ComputeRanges( float doseReal, List<float> percentages, List<Color> colors )
    {
        var list = new List<Tuple<float, Color>>( );

        // With no percentages one band covers every value; colors must hold at least one entry
        // here.
        if( percentages.Count == 0 )
        {
            var range = new ColorRange( colors[0], new Paint( 1.0f, colors[0] ), float.MinValue, float.MaxValue );
            _ranges.Add( range );

            return ;
        }

        // For example dose 10, percentages 0.1 and 0.2 give points 10⁻³⁸-style minimum, -2, -1, 1,
        // 2, maximum; colors must have at least as many entries as percentages. A band takes the
        // colour of its start point, so each positive point takes the colour of the band beyond
        // it, and the bands mirror the negative side.
        list.Add( new Tuple<float, Color>( float.MinValue, colors.Last( ) ) );

        for( var i = percentages.Count - 1; i >= 0; --i ) list.Add( new Tuple<float, Color>( -doseReal * percentages[i], colors[i] ) );
        for( var i = 0; i < percentages.Count; ++i ) list.Add( new Tuple<float, Color>( doseReal * percentages[i], i + 1 < percentages.Count ? colors[i + 1] : colors.Last( ) ) );

        list.Add( new Tuple<float, Color>( float.MaxValue, colors.Last( ) ) );

        for( var i = 0; i < list.Count - 1; i++ )
        {
            var range = new ColorRange( list[i].Item2, new Paint( 1.0f, list[i].Item2 ), list[i].Item1, list[i + 1].Item1 );
            _ranges.Add( range );
        }

        // The last point is already float.MaxValue, so this adds a band from MaxValue to MaxValue.
        var last = new ColorRange( list.Last( ).Item2, new Paint( 1.0f, list.Last( ).Item2 ), list.Last( ).Item1, float.MaxValue );
        _ranges.Add( last );
    }
}
