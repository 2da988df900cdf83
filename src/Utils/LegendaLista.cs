/*
 * Maps a value to a colour or paint using ordered (start, colour) pairs, so callers can colour a
 * drawing by value. The constructor builds the bands once, and the lookups then scan them in
 * order.
 */
using Solribex.Mathematics.Model.Drawing;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;

internal sealed class LegendaLista : LegendWithPaint
{
    private readonly List<ColorRange> _ranges = [];

    public LegendaLista( List<Tuple<float, Color>> ranges, float lastValue ) => ComputeRanges( ranges, lastValue );

    public Color GetColor( float value )
    {
        // Bands share their end points and both bounds are inclusive. The first match wins, so a
        // boundary value takes the colour of the earlier band. A value outside every band, or a
        // lookup on an empty list, gets the fixed colour (255, 0, 255).
        foreach( var range in _ranges ) if( value >= range.StartRange && value <= range.EndRange ) return range.Color;

        return new Color( 255, 0, 255 );
    }

    public Paint GetPaint( float value )
    {
        foreach( var range in _ranges ) if( value >= range.StartRange && value <= range.EndRange ) return new Paint( 1.0f, range.Color );

        return new Paint( 1.0f, new Color( 255, 0, 255 ) );
    }

    public IEnumerable<ColorRange> GetRanges() => _ranges;

    /// <summary>
    /// Each entry opens a band that ends at the next entry's start, and the final band ends at
    /// lastValue. Starts are assumed to be ascending and are not checked. Example: (0, red), (10,
    /// green) with lastValue 20 gives [0, 10] red and [10, 20] green. An empty list produces no
    /// bands.
    /// </summary>
    private void ComputeRanges( List<Tuple<float, Color>> ranges, float lastValue )
    {
        if( ranges.Count == 0 ) return;

        if( ranges.Count == 1 )
        {
            var range = new ColorRange( ranges[0].Item2, new Paint( 1.0f, ranges[0].Item2 ), ranges[0].Item1, lastValue );
            _ranges.Add( range );

            return ;
        }

        for( var i = 0; i < ranges.Count - 1; i++ )
        {
            var range = new ColorRange( ranges[i].Item2, new Paint( 1.0f, ranges[i].Item2 ), ranges[i].Item1, ranges[i + 1].Item1 );

            _ranges.Add( range );
        }

        var last = new ColorRange( ranges.Last( ).Item2, new Paint( 1.0f, ranges.Last( ).Item2 ), ranges.Last( ).Item1, lastValue );
        _ranges.Add( last );
    }
}
