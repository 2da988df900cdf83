/*
 * Holds one spray section's on/off status, valve state and power readings, raising PropertyChanged
 * when a watched value changes. Status mirrors the controller's section status both ways.
 * Controller changes flow in through a subscription made when SecaoControlador is initialised.
 * Local changes are pushed back, clear the readings when off, and run the valve command. A valve
 * identity of 0 is replaced by null, which marks the section as without communication and forces
 * Status off.
 */
using System.ComponentModel;
using System.Windows.Input;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Length;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;

public class SimulacaoStatusSecao : INotifyPropertyChanged, IDisposable
{
    private IdentidadeComponente _identidadeValvula;

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Setting a non-null identity whose Valor is 0 stores it, then the change handler replaces it
    /// with null, so the setter runs again and flags SemComunicacao.
    /// </summary>
    public required IdentidadeComponente IdentidadeValvula
    {
        get => _identidadeValvula;
        set
        {
            if (_identidadeValvula == value) return;
            _identidadeValvula = value;
            OnIdentidadeValvulaChanged();
            OnPropertyChanged(nameof(IdentidadeValvula));
        }
    }

    public required int NumeroSecao { get; init; }

    public required int NumeroProduto { get; init; }

    public required Metre Largura { get; init; }

    private bool _status;
    public bool Status
    {
        get => _status;
        set
        {
            if (_status == value) return;
            _status = value;
            OnStatusChanged();
            OnPropertyChanged(nameof(Status));
        }
    }

    private bool _valvulaEstaAberta;
    public bool ValvulaEstaAberta
    {
        get => _valvulaEstaAberta;
        private set
        {
            if (_valvulaEstaAberta == value) return;
            _valvulaEstaAberta = value;
            OnPropertyChanged(nameof(ValvulaEstaAberta));
        }
    }

    private Percent _potenciaTeorica;
    public Percent PotenciaTeorica
    {
        get => _potenciaTeorica;
        set
        {
            if (_potenciaTeorica == value) return;
            _potenciaTeorica = value;
            OnPropertyChanged(nameof(PotenciaTeorica));
        }
    }

    private Percent _potenciaAtual = new(0);
    public Percent PotenciaAtual
    {
        get => _potenciaAtual;
        private set
        {
            if (_potenciaAtual == value) return;
            _potenciaAtual = value;
            // PotenciaMaximaAtingida is computed from this value, so its change is announced here
            // too.
            OnPropertyChanged(nameof(PotenciaMaximaAtingida));
            OnPropertyChanged(nameof(PotenciaAtual));
        }
    }

    /// <summary>
    /// Exact equality: a reading of 99.9 percent still gives false.
    /// </summary>
    public bool PotenciaMaximaAtingida => PotenciaAtual == new Percent(100f);

    private bool _semComunicacao;
    public bool SemComunicacao
    {
        get => _semComunicacao;
        set
        {
            if (_semComunicacao == value) return;
            _semComunicacao = value;
            OnSemComunicacaoChanged();
            OnPropertyChanged(nameof(SemComunicacao));
        }
    }

    public required ICommand ComandoAbrirFecharValvula { get; init; }

    private StatusSecaoControlador _secaoControlador;

    public required StatusSecaoControlador SecaoControlador
    {
        get => _secaoControlador;
        // Init-only, so the subscription is made once per instance and removed only by Dispose.
        init
        {
            if (Equals(_secaoControlador, value)) return;
            _secaoControlador = value;
            OnSecaoControladorChanged();
            OnPropertyChanged(nameof(SecaoControlador));
        }
    }

    public void AtualizarValvula(bool valvulaEstaAberta, Percent potenciaAtual)
    {
        ValvulaEstaAberta = valvulaEstaAberta;
        PotenciaAtual = potenciaAtual;
    }

    /// <summary>
    /// True when the valve agrees with Status and, if on, reports power above 0. For example, on
    /// and open at 0 percent gives false, while off and closed gives true at any power.
    /// </summary>
    public bool ValidarValvula()
    {
        return Status == ValvulaEstaAberta && (!Status || PotenciaAtual.Value > 0);
    }

    public void Limpar()
    {
        PotenciaAtual = new Percent(0);
        ValvulaEstaAberta = false;
    }

    /// <summary>
    /// Without this call the controller's event keeps a reference to this instance and keeps
    /// updating it.
    /// </summary>
    public void Dispose()
    {
        SecaoControlador.PropertyChanged -= OnSecaoControladorPropertyChanged;
    }

    protected void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void OnIdentidadeValvulaChanged()
    {
        // A Valor of 0 is treated like no valve: the nested assignment re-enters this method with
        // null before the outer setter raises its notification.
        if (IdentidadeValvula is { Valor: 0 })
        {
            IdentidadeValvula = null;
            return;
        }

        if (IdentidadeValvula is null)
        {
            SemComunicacao = true;
        }
    }

    private void OnSecaoControladorChanged()
    {
        SecaoControlador.PropertyChanged += OnSecaoControladorPropertyChanged;
    }

    private void OnSecaoControladorPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Controller updates are ignored while no valve identity is present, so Status keeps its
        // last value.
        if (e.PropertyName == nameof(StatusSecaoControlador.Status) && IdentidadeValvula is not null)
        {
            Status = SecaoControlador.Status;
        }
    }

    /// <summary>
    /// A local change is first pushed to the controller; the controller's change event sets Status
    /// back to the same value, and the equality guard in the setter stops the loop. The valve
    /// command then runs once, with both sides in agreement.
    /// </summary>
    private void OnStatusChanged()
    {
        if (SecaoControlador.Status != Status)
        {
            SecaoControlador.Status = Status;
        }

        // Readings are cleared before the command runs, so an off section reports closed at zero
        // power.
        if (!Status)
        {
            Limpar();
        }

        // When communication loss forces Status off, the readings are cleared but no valve command
        // is sent.
        if (!Status && SemComunicacao)
        {
            return;
        }

        ComandoAbrirFecharValvula.Execute(this);
    }

    private void OnSemComunicacaoChanged()
    {
        if (SemComunicacao)
        {
            // Regaining communication does not switch Status back on.
            Status = false;
        }
    }
}
