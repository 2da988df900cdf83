/*
 * Holds one product's tank capacity and alarm level, both in litres, for data binding. It derives
 * the alarm level as a percentage of capacity and flags the pair invalid when the alarm level is
 * not below capacity. Each setter returns early when the value is unchanged, so no event fires.
 * When a value does change, the setter first raises notifications for the derived properties that
 * read it and then for itself, so bound views refresh both.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;

public class DadosAlarmeCapacidade : INotifyPropertyChanged
{
    private string _identificacao;
    private string _nomeProduto;
    private float _capacidadeDoTanque;
    private float _ltNivelAlarme;

    /// <summary>
    /// Both names start as the given identifier. Capacity and alarm level keep their default of
    /// zero until they are set.
    /// </summary>
    public DadosAlarmeCapacidade( string identificacao )
    {
        Identificacao = identificacao;
        NomeProduto = identificacao;
    }

    /// <summary>
    /// Default values give a valid pair: 100 of 1000 litres yields a 10 % alarm level and
    /// CampoInvalido false.
    /// </summary>
    public DadosAlarmeCapacidade()
    {
        NomeProduto    = "produto";
        Identificacao  = NomeProduto;
        CapacidadeDoTanque        = 1000.0f;
        LtNivelAlarme = 100.0f;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Identificacao
    {
        get => _identificacao;
        set
        {
            if( string.Equals( _identificacao, value, StringComparison.Ordinal ) ) return;

            _identificacao = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( Identificacao ) ) );
        }
    }

    public string NomeProduto
    {
        get => _nomeProduto;
        set
        {
            if( string.Equals( _nomeProduto, value, StringComparison.Ordinal ) ) return;

            _nomeProduto = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( NomeProduto ) ) );
        }
    }

    public float CapacidadeDoTanque
    {
        get => _capacidadeDoTanque;
        set
        {
            // Exact float comparison, so any change, however small, raises all three
            // notifications.
            if( _capacidadeDoTanque == value ) return;

            _capacidadeDoTanque = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( PorcentagemNivelAlarme ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( CampoInvalido ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( CapacidadeDoTanque ) ) );
        }
    }

    public float LtNivelAlarme
    {
        get => _ltNivelAlarme;
        set
        {
            if( _ltNivelAlarme == value ) return;

            _ltNivelAlarme = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( PorcentagemNivelAlarme ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( CampoInvalido ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( LtNivelAlarme ) ) );
        }
    }

    /// <summary>
    /// Example: alarm 100 L in a 1000 L tank gives 100 / 1000 * 100 = 10. Alarm 1500 L gives 150,
    /// which is clamped to 100. A negative alarm level is clamped to 0.
    /// </summary>
    public float PorcentagemNivelAlarme => Math.Clamp( LtNivelAlarme / CapacidadeDoTanque * 100, 0.0f, 100.0f );

    /// <summary>
    /// The check uses &gt;=, so an alarm level equal to capacity (1000 of 1000) also counts as
    /// invalid.
    /// </summary>
    public bool CampoInvalido => LtNivelAlarme >= CapacidadeDoTanque;

    protected void OnPropertyChanged( PropertyChangedEventArgs eventArgs )
    {
        PropertyChanged?.Invoke( this, eventArgs );
    }
}
