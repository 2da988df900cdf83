/*
 * Bindable product name and integer dose pair. Each setter fires PropertyChanged only when the
 * value actually changes, using ordinal comparison for the name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;

public class DadosDoseProduto : INotifyPropertyChanged
{
    private string _nome;
    private int _dose;

    public DadosDoseProduto( string nome, int dose )
    {
        Nome = nome;
        Dose = dose;
    }

    /// <summary>
    /// Dose is already zero here, so that assignment raises no event. During construction there are
    /// no subscribers anyway.
    /// </summary>
    public DadosDoseProduto()
    {
        Nome     = "Produto";
        Dose = 0;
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

    public int Dose
    {
        get => _dose;
        set
        {
            if( _dose == value ) return;

            _dose = value;
            OnPropertyChanged( new PropertyChangedEventArgs( nameof( Dose ) ) );
        }
    }

    protected void OnPropertyChanged( PropertyChangedEventArgs eventArgs )
    {
        PropertyChanged?.Invoke( this, eventArgs );
    }
}
