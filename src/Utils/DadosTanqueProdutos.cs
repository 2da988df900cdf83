/*
 * Holds one tank's refill state for data binding: name, capacity, current contents in litres,
 * alarm threshold as a percentage, the amount to add and a selection flag. The fill percentage,
 * the room left, the alarm flag and the validity of the refill amount are all computed on read
 * from these values. Each setter does nothing on an unchanged value. Otherwise it raises
 * notifications for every computed property that depends on it, and then for itself, so bound
 * views stay consistent.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;

public class DadosTanqueProdutos : INotifyPropertyChanged
{
    private string _nome;
    private float _capacidade;
    private float _tanqueAtual;
    private float _percentNivelDoAlarme;
    private float? _abastecer;
    private bool _selecionado;

    /// <summary>
    /// PorcentagemNivelDoAlarme is not set by either constructor, so it stays 0 and ExibirAlarme
    /// stays false until a threshold is assigned.
    /// </summary>
    public DadosTanqueProdutos( string nome, float capacidade, float tanqueAtual, float abastecer, bool selecionado )
    {
        Nome      = nome;
        Capacidade               = capacidade;
        TanqueAtualEmLitros      = tanqueAtual;
        Abastecer      = abastecer;
        Selecionado    = selecionado;
    }

    public DadosTanqueProdutos()
    {
        Nome = "produto";
        Capacidade      = 0.0f;
        TanqueAtualEmLitros         = 0.0f;
        Abastecer       = null;
        Selecionado     = false;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Nome
    {
        get => _nome;
        set
        {
            if( string.Equals( _nome, value, StringComparison.Ordinal ) ) return;

            _nome = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( Nome ) ) );
        }
    }

    public float Capacidade
    {
        get => _capacidade;
        set
        {
            if( _capacidade == value ) return;

            _capacidade = value;
            // Capacity feeds all four computed properties, so each one is notified before
            // Capacidade itself.
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( LimiteAbastecimento ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( TanqueAtualPorcentagem ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( ExibirAlarme ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( CampoInvalido ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( Capacidade ) ) );
        }
    }

    public float TanqueAtualEmLitros
    {
        get => _tanqueAtual;
        set
        {
            if( _tanqueAtual == value ) return;

            _tanqueAtual = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( TanqueAtualPorcentagem ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( ExibirAlarme ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( LimiteAbastecimento ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( TanqueAtualEmLitros ) ) );
        }
    }

    /// <summary>
    /// The threshold is a percentage of capacity, not a number of litres. Changing it affects only
    /// ExibirAlarme.
    /// </summary>
    public float PorcentagemNivelDoAlarme
    {
        get => _percentNivelDoAlarme;
        set
        {
            if( _percentNivelDoAlarme == value ) return;

            _percentNivelDoAlarme = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( ExibirAlarme ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( PorcentagemNivelDoAlarme ) ) );
        }
    }

    /// <summary>
    /// Example: 250 L in a 1000 L tank gives 100 * 250 / 1000 = 25.
    /// </summary>
    public float TanqueAtualPorcentagem => 100.0f * TanqueAtualEmLitros / Capacidade;

    public float? Abastecer
    {
        get => _abastecer;
        set
        {
            if( Nullable.Equals( _abastecer, value ) ) return;

            _abastecer = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( CampoInvalido ) ) );
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( Abastecer ) ) );
        }
    }

    /// <summary>
    /// Although typed as nullable, this value is always computed and never null. Example: 1000 −
    /// 250 = 750 L of room left.
    /// </summary>
    public float? LimiteAbastecimento => Capacidade - TanqueAtualEmLitros;

    public bool Selecionado
    {
        get => _selecionado;
        set
        {
            if( _selecionado == value ) return;

            _selecionado = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( Selecionado ) ) );
        }
    }

    /// <summary>
    /// A threshold of 0 turns the alarm off. Example: with a 20 % threshold, 250 L of 1000 L (25 %)
    /// shows no alarm, while 200 L (20 %) does, because the comparison is &lt;=.
    /// </summary>
    public bool ExibirAlarme => PorcentagemNivelDoAlarme > 0.0f && TanqueAtualPorcentagem <= PorcentagemNivelDoAlarme;

    /// <summary>
    /// This is a lifted comparison, so a null Abastecer yields false. The amount is compared
    /// against the whole capacity rather than the room left. For example, 1200 against a capacity
    /// of 1000 is invalid.
    /// </summary>
    public bool CampoInvalido => Abastecer > Capacidade;

    protected void OnPropertyChanged( PropertyChangedEventArgs eventArgs )
    {
        PropertyChanged?.Invoke( this, eventArgs );
    }
}
