/*
 * Runs a flow-calibration test for a liquid spray controller and turns manual sample volumes into
 * a new pulse value. OnRunStarting stores the controller model, subscribes to flow events and
 * fills the product list. Selecting a product loads its dose, nozzle count, width, speed and valve
 * identities. IniciarTeste opens the valves and starts the flow controller; ProcessarLeituraFluxo
 * then waits for a steady reading before collection is offered, and averages readings once
 * collection starts. AdicionarColeta derives NovoPulsos from the averaged samples, and
 * TaskComandoSalvar checks it, stores it through SalvarPulsos and logs a calibration record. The
 * abstract members supply the hardware-specific subscription, data loading, flow command and pulse
 * save.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Input;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.ServicoAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Alarmes;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Infraestrutura.Dependency;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.TimeDate;
using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

public abstract partial class ModeloApresentacaoTesteCalibracaoBase : ModeloApresentacaoBase<ModeloControladorPulverizacao> {
    /// <summary>
    /// Set when collection starts; TaskComandoSalvar subtracts it from the current time to give the
    /// duration, in seconds, written into the calibration record.
    /// </summary>
    private DateTime inicioCalibracao;
    /// <summary>
    /// Subscription returned by RegistrarEvento in OnRunStarting and released in Dispose.
    /// </summary>
    private IDisposable? eventoFluxo;
    /// <summary>
    /// Running sum of filtered L/min readings taken while collecting; divided by contadorEventos to
    /// give LitrosMedio, and zeroed by LimparColetas.
    /// </summary>
    private float litrosAcumulado;
    private int contadorEventos;
    /// <summary>
    /// VelocidadeSimulada scaled by 1000/3600, recomputed whenever that property changes; it is the
    /// speed term in LitrosTeorico.
    /// </summary>
    private float velocidadeMs;
    /// <summary>
    /// When true, the main valve is driven opposite to the section valves, so an "open" request
    /// sends the "off" command to it.
    /// </summary>
    private bool inverterValvulaGeral;
    private ICommand? _comandoIniciarTeste;
    private ICommand? _comandoIniciarColeta;
    private ICommand? _comandoPararTeste;
    private ICommand? _comandoAdicionarColeta;
    private ICommand? _comandoSalvar;
    private ICommand? _comandoLimpar;
    private ICommand? _showPopupIniciarColeta;
    private ICommand? _showPopupSalvar;
    private ICommand? _showPopupNaoSalvou;
    private ICommand? _showPopupValorDiferente;
    private ICommand? _showPopupNuloNegativo;
    private EstadoCalibracao _estadoCalibracao;
    private bool _testeIniciado;
    private bool _coletaIniciada;
    private int _tempoTeste;
    private float _doseTeorica;
    private float _doseReal;
    private float _erroDaDose;
    private float _litrosMedio;
    private float _litrosAtuais;
    private float _litrosTotalTeorico;
    private float _quantidadeBicos;
    private float _velocidadeSimulada;
    private float _larguraAplicacao;
    private float _novoPulsos;
    private float _pulsosAtuais;
    private float? _mlColetado;
    private float _mediaColetas;
    private bool _testeCompletado;
    private bool _salvarComDiferenca;
    private bool _adicionarColetaHabilitar;
    private string _produtoSelecionado = string.Empty;
    private bool _selecaoProdutoHabilitado = true;
    private IdentidadeComponente? identidadeValvulaGeral;
    private IdentidadeComponente? identidadeControladorFluxoPrincipal;
    private IEnumerable<IdentidadeComponente> identidadeValvulas = [];
    private int indiceProduto;
    private IdentidadeTipoControladorPulverizacao tipoControlador;
    private int qtdProdutos;
    private ModeloControladorPulverizacao? _modeloControlador;
    /// <summary>
    /// Measures how long consecutive flow readings have stayed close to LitrosTeorico before
    /// collection is offered; reset whenever a reading drifts away.
    /// </summary>
    private readonly Stopwatch tempoEstavelFluxometro = new();

    /// <summary>
    /// Sample volumes in mL added by AdicionarColeta; MediaColetas is their average.
    /// </summary>
    public ObservableCollection<float> Coletas { get; } = [];
    public ObservableCollection<string> Produtos { get; } = [];

    /// <summary>
    /// The returned subscription is kept in eventoFluxo and disposed together with this model.
    /// </summary>
    protected abstract IDisposable RegistrarEvento(IdentidadeTipoControladorPulverizacao tipoControlador);

    protected abstract Task ObterDadosEspecificos();

    /// <summary>
    /// Sends the start command, or the stop command when parar is true; a false result makes
    /// IniciarTeste and PararTeste show an error and return early.
    /// </summary>
    protected abstract Task<bool> EnviarComandoControladorFluxo(bool parar = false);

    /// <summary>
    /// A false result makes TaskComandoSalvar return false before any record, message or reset.
    /// </summary>
    protected abstract Task<bool> SalvarPulsos();

    protected ModeloApresentacaoTesteCalibracaoBase(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController)
        : base(bus, messageDialog, synchronizatonContext, navigationController) {
        // The constructor builds only the six action commands; the ShowPopup properties get their
        // values through their setters.
        ComandoIniciarTeste = new SynchronizedCommand(IniciarTeste);
        ComandoPararTeste = new SynchronizedCommand(PararTeste);
        ComandoIniciarColeta = new SynchronizedCommand(IniciarColeta);
        ComandoAdicionarColeta = new SynchronizedCommand(AdicionarColeta);
        ComandoSalvar = new SynchronizedCommand(TaskComandoSalvar);
        ComandoLimpar = new SynchronizedCommand(LimparCalibracao);
    }

    /// <summary>
    /// Every property below raises its change notification only when the new value differs from the
    /// stored one, so assigning the same value has no effect.
    /// </summary>
    public ICommand ComandoIniciarTeste {
        get => _comandoIniciarTeste!;
        set {
            if (Equals(_comandoIniciarTeste, value)) {
                return;
            }

            _comandoIniciarTeste = value;
            OnPropertyChanged(nameof(ComandoIniciarTeste));
        }
    }

    public ICommand ComandoIniciarColeta {
        get => _comandoIniciarColeta!;
        set {
            if (Equals(_comandoIniciarColeta, value)) {
                return;
            }

            _comandoIniciarColeta = value;
            OnPropertyChanged(nameof(ComandoIniciarColeta));
        }
    }

    public ICommand ComandoPararTeste {
        get => _comandoPararTeste!;
        set {
            if (Equals(_comandoPararTeste, value)) {
                return;
            }

            _comandoPararTeste = value;
            OnPropertyChanged(nameof(ComandoPararTeste));
        }
    }

    public ICommand ComandoAdicionarColeta {
        get => _comandoAdicionarColeta!;
        set {
            if (Equals(_comandoAdicionarColeta, value)) {
                return;
            }

            _comandoAdicionarColeta = value;
            OnPropertyChanged(nameof(ComandoAdicionarColeta));
        }
    }

    public ICommand ComandoSalvar {
        get => _comandoSalvar!;
        set {
            if (Equals(_comandoSalvar, value)) {
                return;
            }

            _comandoSalvar = value;
            OnPropertyChanged(nameof(ComandoSalvar));
        }
    }

    public ICommand ComandoLimpar {
        get => _comandoLimpar!;
        set {
            if (Equals(_comandoLimpar, value)) {
                return;
            }

            _comandoLimpar = value;
            OnPropertyChanged(nameof(ComandoLimpar));
        }
    }

    public ICommand ShowPopupIniciarColeta {
        get => _showPopupIniciarColeta!;
        set {
            if (Equals(_showPopupIniciarColeta, value)) {
                return;
            }

            _showPopupIniciarColeta = value;
            OnPropertyChanged(nameof(ShowPopupIniciarColeta));
        }
    }

    public ICommand ShowPopupSalvar {
        get => _showPopupSalvar!;
        set {
            if (Equals(_showPopupSalvar, value)) {
                return;
            }

            _showPopupSalvar = value;
            OnPropertyChanged(nameof(ShowPopupSalvar));
        }
    }

    public ICommand ShowPopupNaoSalvou {
        get => _showPopupNaoSalvou!;
        set {
            if (Equals(_showPopupNaoSalvou, value)) {
                return;
            }

            _showPopupNaoSalvou = value;
            OnPropertyChanged(nameof(ShowPopupNaoSalvou));
        }
    }

    public ICommand ShowPopupValorDiferente {
        get => _showPopupValorDiferente!;
        set {
            if (Equals(_showPopupValorDiferente, value)) {
                return;
            }

            _showPopupValorDiferente = value;
            OnPropertyChanged(nameof(ShowPopupValorDiferente));
        }
    }

    public ICommand ShowPopupNuloNegativo {
        get => _showPopupNuloNegativo!;
        set {
            if (Equals(_showPopupNuloNegativo, value)) {
                return;
            }

            _showPopupNuloNegativo = value;
            OnPropertyChanged(nameof(ShowPopupNuloNegativo));
        }
    }

    public EstadoCalibracao EstadoCalibracao {
        get => _estadoCalibracao;
        set {
            if (_estadoCalibracao == value) {
                return;
            }

            _estadoCalibracao = value;
            OnPropertyChanged(nameof(EstadoCalibracao));
        }
    }

    public bool TesteIniciado {
        get => _testeIniciado;
        set {
            if (_testeIniciado == value) {
                return;
            }

            _testeIniciado = value;
            OnPropertyChanged(nameof(TesteIniciado));
        }
    }

    public bool ColetaIniciada {
        get => _coletaIniciada;
        set {
            if (_coletaIniciada == value) {
                return;
            }

            _coletaIniciada = value;
            OnPropertyChanged(nameof(ColetaIniciada));
        }
    }

    public int TempoTeste {
        get => _tempoTeste;
        set {
            if (_tempoTeste == value) {
                return;
            }

            _tempoTeste = value;
            OnPropertyChanged(nameof(TempoTeste));
        }
    }

    /// <summary>
    /// LitrosTeorico is computed from this value, so its notification is raised as well.
    /// </summary>
    public float DoseTeorica {
        get => _doseTeorica;
        set {
            if (_doseTeorica == value) {
                return;
            }

            _doseTeorica = value;
            OnPropertyChanged(nameof(LitrosTeorico));
            OnPropertyChanged(nameof(DoseTeorica));
        }
    }

    public float DoseReal {
        get => _doseReal;
        set {
            if (_doseReal == value) {
                return;
            }

            _doseReal = value;
            OnPropertyChanged(nameof(DoseReal));
        }
    }

    /// <summary>
    /// Only ProcessarLeituraFluxo writes this, as a percentage of the theoretical dose.
    /// </summary>
    public float ErroDaDose {
        get => _erroDaDose;
        private set {
            if (_erroDaDose == value) {
                return;
            }

            _erroDaDose = value;
            OnPropertyChanged(nameof(ErroDaDose));
        }
    }

    /// <summary>
    /// Expected flow in L/min. Example: dose 25, speed 10 (velocidadeMs about 2.778) and width 12
    /// give 25 × 2.778 × 60 / 10000 × 12 = 5.0.
    /// </summary>
    public float LitrosTeorico => (DoseTeorica * velocidadeMs * 60f / 10000f) * LarguraAplicacao;

    public float LitrosMedio {
        get => _litrosMedio;
        set {
            if (_litrosMedio == value) {
                return;
            }

            _litrosMedio = value;
            OnPropertyChanged(nameof(LitrosMedio));
        }
    }

    public float LitrosAtuais {
        get => _litrosAtuais;
        set {
            if (_litrosAtuais == value) {
                return;
            }

            _litrosAtuais = value;
            OnPropertyChanged(nameof(LitrosAtuais));
        }
    }

    public float LitrosTotalTeorico {
        get => _litrosTotalTeorico;
        set {
            if (_litrosTotalTeorico == value) {
                return;
            }

            _litrosTotalTeorico = value;
            OnPropertyChanged(nameof(LitrosTotalTeorico));
        }
    }

    public float QuantidadeBicos {
        get => _quantidadeBicos;
        set {
            if (_quantidadeBicos == value) {
                return;
            }

            _quantidadeBicos = value;
            OnPropertyChanged(nameof(QuantidadeBicos));
        }
    }

    /// <summary>
    /// velocidadeMs and the LitrosTeorico notification are updated before this property's own
    /// notification, so listeners see the new expected flow.
    /// </summary>
    public float VelocidadeSimulada {
        get => _velocidadeSimulada;
        set {
            if (_velocidadeSimulada == value) {
                return;
            }

            _velocidadeSimulada = value;
            OnVelocidadeSimuladaChanged();

            OnPropertyChanged(nameof(VelocidadeSimulada));
        }
    }

    /// <summary>
    /// LitrosTeorico depends on the width, so its notification is raised too.
    /// </summary>
    public float LarguraAplicacao {
        get => _larguraAplicacao;
        set {
            if (_larguraAplicacao == value) {
                return;
            }

            _larguraAplicacao = value;
            OnPropertyChanged(nameof(LitrosTeorico));
            OnPropertyChanged(nameof(LarguraAplicacao));
        }
    }

    public float PulsosAtuais {
        get => _pulsosAtuais;
        set {
            if (_pulsosAtuais == value) {
                return;
            }

            _pulsosAtuais = value;
            OnPropertyChanged(nameof(PulsosAtuais));
        }
    }

    public float NovoPulsos {
        get => _novoPulsos;
        set {
            if (_novoPulsos == value) {
                return;
            }

            _novoPulsos = value;
            OnPropertyChanged(nameof(NovoPulsos));
        }
    }

    /// <summary>
    /// Changing the typed volume also refreshes LitrosColetados and may enable the add button
    /// through OnMlColetadoChanged.
    /// </summary>
    public float? MlColetado {
        get => _mlColetado;
        set {
            if (Nullable.Equals(_mlColetado, value)) {
                return;
            }

            _mlColetado = value;
            OnPropertyChanged(nameof(LitrosColetados));
            OnMlColetadoChanged();

            OnPropertyChanged(nameof(MlColetado));
        }
    }

    /// <summary>
    /// Converts the typed mL to litres, e.g. 400 gives 0.4; no value gives 0.
    /// </summary>
    public float LitrosColetados => MlColetado.HasValue ? MlColetado.Value / 1000 : 0;

    public float MediaColetas {
        get => _mediaColetas;
        set {
            if (_mediaColetas == value) {
                return;
            }

            _mediaColetas = value;
            OnPropertyChanged(nameof(MediaColetas));
        }
    }

    public bool TesteCompletado {
        get => _testeCompletado;
        set {
            if (_testeCompletado == value) {
                return;
            }

            _testeCompletado = value;
            OnPropertyChanged(nameof(TesteCompletado));
        }
    }

    public bool SalvarComDiferenca {
        get => _salvarComDiferenca;
        set {
            if (_salvarComDiferenca == value) {
                return;
            }

            _salvarComDiferenca = value;
            OnPropertyChanged(nameof(SalvarComDiferenca));
        }
    }

    public bool AdicionarColetaHabilitar {
        get => _adicionarColetaHabilitar;
        set {
            if (_adicionarColetaHabilitar == value) {
                return;
            }

            _adicionarColetaHabilitar = value;
            OnPropertyChanged(nameof(AdicionarColetaHabilitar));
        }
    }

    /// <summary>
    /// A new selection reloads the product's parameters and the hardware-specific data; the
    /// comparison is ordinal, so a name differing only in case counts as a change.
    /// </summary>
    public string ProdutoSelecionado {
        get => _produtoSelecionado;
        set {
            if (string.Equals(_produtoSelecionado, value, StringComparison.Ordinal)) {
                return;
            }

            _produtoSelecionado = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged(nameof(ProdutoSelecionado));
        }
    }

    public int IndiceProduto {
        get => indiceProduto;
        set {
            if (indiceProduto == value) {
                return;
            }

            indiceProduto = value;
            OnPropertyChanged(nameof(IndiceProduto));
        }
    }

    public bool SelecaoProdutoHabilitado {
        get => _selecaoProdutoHabilitado;
        set {
            if (_selecaoProdutoHabilitado == value) {
                return;
            }

            _selecaoProdutoHabilitado = value;
            OnPropertyChanged(nameof(SelecaoProdutoHabilitado));
        }
    }

    protected IdentidadeComponente? IdentidadeValvulaGeral {
        get => identidadeValvulaGeral;
        set {
            if (identidadeValvulaGeral == value) {
                return;
            }

            identidadeValvulaGeral = value;
            OnPropertyChanged(nameof(IdentidadeValvulaGeral));
        }
    }

    protected IdentidadeComponente? IdentidadeControladorFluxoPrincipal {
        get => identidadeControladorFluxoPrincipal;
        set {
            if (identidadeControladorFluxoPrincipal == value) {
                return;
            }

            identidadeControladorFluxoPrincipal = value;
            OnPropertyChanged(nameof(IdentidadeControladorFluxoPrincipal));
        }
    }

    protected IEnumerable<IdentidadeComponente> IdentidadeValvulas {
        get => identidadeValvulas;
        set {
            if (Equals(identidadeValvulas, value)) {
                return;
            }

            identidadeValvulas = value;
            OnPropertyChanged(nameof(IdentidadeValvulas));
        }
    }

    protected IdentidadeTipoControladorPulverizacao TipoControlador {
        get => tipoControlador;
        set {
            if (tipoControlador == value) {
                return;
            }

            tipoControlador = value;
            OnPropertyChanged(nameof(TipoControlador));
        }
    }

    protected int QtdProdutos {
        get => qtdProdutos;
        set {
            if (qtdProdutos == value) {
                return;
            }

            qtdProdutos = value;
            OnPropertyChanged(nameof(QtdProdutos));
        }
    }

    protected ModeloControladorPulverizacao? ModeloControlador {
        get => _modeloControlador;
        set {
            if (Equals(_modeloControlador, value)) {
                return;
            }

            _modeloControlador = value;
            OnPropertyChanged(nameof(ModeloControlador));
        }
    }

    /// <summary>
    /// Matches the three positional liquid types; the fixed-rate type matches neither this nor
    /// UsaPulverizacaoIncremental.
    /// </summary>
    protected static bool UsaPulverizacaoPosicional(IdentidadeTipoControladorPulverizacao tipoControlador) {
        return tipoControlador is IdentidadeTipoControladorPulverizacao.AplicacaoPosicionalLiquido
            or IdentidadeTipoControladorPulverizacao.AplicacaoVariavelPosicionalLiquido
            or IdentidadeTipoControladorPulverizacao.AplicacaoElevadaVariavelPosicionalLiquido;
    }

    protected static bool UsaPulverizacaoIncremental(IdentidadeTipoControladorPulverizacao tipoControlador) {
        return tipoControlador is IdentidadeTipoControladorPulverizacao.AplicacaoIncrementalLiquido
            or IdentidadeTipoControladorPulverizacao.AplicacaoVariavelIncrementalLiquido
            or IdentidadeTipoControladorPulverizacao.AplicacaoElevadaVariavelIncrementalLiquido;
    }

    /// <summary>
    /// Uses the same slots as ObterControladorFluxoPrincipal (1, 3, 5 for products 0, 1, 2) but
    /// returns the theoretical component's identity; an index outside 0 to 2 throws.
    /// </summary>
    protected static IdentidadeComponenteTeorico ObterControladorTeoricoFluxoPrincipal(DispositivoControlandoComponente dispositivoControlando, int produto) {
        return produto switch {
            0 => dispositivoControlando.ComponenteTeorico1.Identidade,
            1 => dispositivoControlando.ComponenteTeorico3.Identidade,
            2 => dispositivoControlando.ComponenteTeorico5.Identidade,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// Order matters: the model must be stored before CarregarProdutos reads its parameters, and
    /// the selection made there loads the base data before the awaited ObterDadosEspecificos runs.
    /// </summary>
    protected override async Task OnRunStarting(ModeloControladorPulverizacao input) {
        Requires.NotNull(input, nameof(input));
        ModeloControlador = input;

        // The stored type value is cast straight to the enum that chooses the product count and
        // the event subscription.
        var tipoControladorAtual = (IdentidadeTipoControladorPulverizacao)ModeloControlador.IdentidadeTipoControlador.Valor;
        eventoFluxo = RegistrarEvento(tipoControladorAtual);
        CarregarProdutos(tipoControladorAtual);
        await ObterDadosEspecificos().WithSync();
    }

    /// <summary>
    /// Only clears the running flag.
    /// </summary>
    protected override Task OnRunFinishing() {
        TesteIniciado = false;
        return Task.CompletedTask;
    }

    /// <summary>
    /// The flow subscription is released after the base disposal so no further readings reach this
    /// model.
    /// </summary>
    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        eventoFluxo?.Dispose();
    }

    protected async Task<bool> TaskComandoSalvar() {
#pragma warning disable CA1863 // Evitar várias composições quando disponíveis
        // Percentage change of the new pulse value against the current one. Example: 600 current
        // and 800 new give |−200 / 600 × 100| = 33.3; 625 gives about 4.2.
        float porcentagemDiferenca = Math.Abs((PulsosAtuais - NovoPulsos) / PulsosAtuais * 100);

        // A value at or below 1, or NaN, is rejected: the user is told, and the whole calibration
        // is reset before returning false.
        if (NovoPulsos <= 1 || float.IsNaN(NovoPulsos)) {
            await MessageDialog.ShowAsync(string.Format(CultureInfo.InvariantCulture, StringsLiquido.PulsoInvalido, NovoPulsos), StringsLiquido.Atencao, EventLevel.Verbose).WithSync();
            EstadoCalibracao = EstadoCalibracao.NaoInicializado;

            LimparColetas();
            return false;
        }

        // A change above 25% is saved only after SalvarComDiferenca has been set; otherwise the
        // confirmation popup is raised and nothing is stored.
        if (porcentagemDiferenca > 25f && !SalvarComDiferenca) {
            ShowPopupValorDiferente?.Execute(null);
            return false;
        }

        var salvo = await SalvarPulsos().WithSync();

        if (!salvo) {
            return false;
        }

        // A calibration record is logged only when a work session exists; it carries the device,
        // the current position and the seconds since collection started.
        if (ModeloControlador.SessaoDeTrabalho != null) {
            var apontamentoAlarmeResumido = new ApontamentoAlarmeResumido(
                new IdentidadeApontamentoAlarmeResumido(ModeloControlador.DispositivoAplicando.Identidade, FabricaIdentidadeAlarmePulverizacao.SistemaCalibrado, CoarseSolribexEpochDateTime.Now),
                ModeloControlador.SessaoDeTrabalho.Identidade,
                ModeloControlador.StatusControlador.SensorPosicao.Posicao,
                new Second((float)(DateTime.Now - inicioCalibracao).TotalSeconds),
                0);

            await ServicoApontamentoAlarmeResumido.Cadastrar(Bus, ModeloControlador.DispositivoAplicando.Identidade.IdentidadeDispositivo, apontamentoAlarmeResumido).WithSync();
        }

        await MessageDialog.ShowAsync(StringsLiquido.NotificationBodyPulverizacaoCalibracaoSucesso, StringsLiquido.Sucesso, EventLevel.Verbose).WithSync();

        // The saved value becomes the current one, so the next comparison and pulse calculation
        // use it.
        PulsosAtuais = NovoPulsos;

        // Clearing also sets TesteCompletado to false, so leaving the screen afterwards no longer
        // asks about unsaved work.
        LimparColetas();
        SelecaoProdutoHabilitado = true;
        return salvo;
#pragma warning restore CA1863
    }

    /// <summary>
    /// The first back press after a completed test only shows the unsaved-work popup and clears the
    /// flag; the next press stops the test and navigates back.
    /// </summary>
    protected override async Task TaskComandoVoltar() {
        if (TesteCompletado) {
            ShowPopupNaoSalvou.Execute(null);
            TesteCompletado = false;
            return;
        }

        await PararTeste().WithSync();
        await base.TaskComandoVoltar().WithSync();
    }

    /// <summary>
    /// Clears only the new pulse value and the samples; the test state, live readings and flow
    /// average are kept, unlike LimparColetas.
    /// </summary>
    protected Task LimparCalibracao() {
        NovoPulsos = 0;
        Coletas.Clear();
        MediaColetas = 0;

        return Task.CompletedTask;
    }

    /// <summary>
    /// Receives filtered and raw flow in L/min. UI values are posted to the synchronization
    /// context; collection is offered only after the filtered flow has stayed within 0.3 of
    /// LitrosTeorico for 5 seconds.
    /// </summary>
    protected Task ProcessarLeituraFluxo(float litrosPorMinutoFiltrado, float litrosPorMinuto) {
        SynchronizationContext.Post(_ => {
            LitrosAtuais = litrosPorMinutoFiltrado;
            // Dose from the raw flow, zero when the filtered flow is under 0.01. Example: 5 L/min,
            // speed 10 and width 12 give 60 × 5 × 10 / (10 × 12) = 25.
            DoseReal = LitrosAtuais < 0.01f ? 0 : 60 * litrosPorMinuto * 10 / (VelocidadeSimulada * LarguraAplicacao);
            // Signed percentage. Example: theoretical 25 and real 24 give (25 − 24) / 25 × 100 =
            // 4.
            ErroDaDose = (DoseTeorica - DoseReal) / DoseTeorica * 100;
        }, null);

        // Before collection, any reading outside the 0.3 band resets the stopwatch, so the
        // 5-second wait starts over.
        if (!ColetaIniciada && !FluxometroEstaEstabilizado(litrosPorMinutoFiltrado, LitrosTeorico)) {
            tempoEstavelFluxometro.Reset();
            return Task.CompletedTask;
        }

        if (!ColetaIniciada && !FluxometroEstabilizouPorTempoSuficiente()) {
            return Task.CompletedTask;
        }

        // While collection has not started, every steady reading raises the start-collection popup
        // again; once started, readings feed the running average instead.
        SynchronizationContext.Post(_ => {
            if (!ColetaIniciada) {
                ShowPopupIniciarColeta?.Execute(null);
                return;
            }

            contadorEventos++;
            litrosAcumulado += litrosPorMinutoFiltrado;
            // Running mean of the filtered readings, e.g. 4.9 and 5.1 give 10 / 2 = 5.0.
            LitrosMedio = litrosAcumulado / contadorEventos;
        }, null);

        return Task.CompletedTask;
    }

    /// <summary>
    /// H-bridge section valves sit in slots 0, 2 and 4 for products 0, 1 and 2; each section
    /// contributes one identity.
    /// </summary>
    private static IEnumerable<IdentidadeComponente> ObterTodasValvulasPonteH(IEnumerable<DispositivoControlandoComponenteSecao> secoes, int produto) {
        return produto switch {
            0 => secoes.Select(s => s.ComponenteTeorico0.IdentidadeComponente),
            1 => secoes.Select(s => s.ComponenteTeorico2.IdentidadeComponente),
            2 => secoes.Select(s => s.ComponenteTeorico4.IdentidadeComponente),
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// Transistor section valves sit in slots 1, 3 and 5 for products 0, 1 and 2.
    /// </summary>
    private static IEnumerable<IdentidadeComponente> ObterTodasValvulasTransistor(IEnumerable<DispositivoControlandoComponenteSecao> secoes, int produto) {
        return produto switch {
            0 => secoes.Select(s => s.ComponenteTeorico1.IdentidadeComponente),
            1 => secoes.Select(s => s.ComponenteTeorico3.IdentidadeComponente),
            2 => secoes.Select(s => s.ComponenteTeorico5.IdentidadeComponente),
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// The flow controller for products 0, 1 and 2 is in device slots 1, 3 and 5.
    /// </summary>
    private static IdentidadeComponente ObterControladorFluxoPrincipal(DispositivoControlandoComponente dispositivoControlando, int produto) {
        return produto switch {
            0 => dispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
            1 => dispositivoControlando.ComponenteTeorico3.IdentidadeComponente,
            2 => dispositivoControlando.ComponenteTeorico5.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// The main valve for products 0, 1 and 2 is in device slots 2, 4 and 6.
    /// </summary>
    private static IdentidadeComponente ObterControladorValvulaGeral(DispositivoControlandoComponente dispositivoControlando, int produto) {
        return produto switch {
            0 => dispositivoControlando.ComponenteTeorico2.IdentidadeComponente,
            1 => dispositivoControlando.ComponenteTeorico4.IdentidadeComponente,
            2 => dispositivoControlando.ComponenteTeorico6.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// A section counts as H-bridge when any of its even slots 0, 2 or 4 holds an identity;
    /// otherwise the transistor slots are used.
    /// </summary>
    private static bool UsaPonteH(DispositivoControlandoComponenteSecao secao) => secao.ComponenteTeorico0.IdentidadeComponente != null
                || secao.ComponenteTeorico2.IdentidadeComponente != null
                || secao.ComponenteTeorico4.IdentidadeComponente != null;

    /// <summary>
    /// The band is absolute: with 5.0 L/min expected, readings from 4.7 to 5.3 (exclusive) count as
    /// stable.
    /// </summary>
    private static bool FluxometroEstaEstabilizado(float litrosPorMinuto, float litrosTeorico) => Math.Abs(litrosPorMinuto - litrosTeorico) < 0.3f;

    /// <summary>
    /// The controller type sets how many products are offered: one for positional, incremental and
    /// fixed types, two for the variable types, three for the elevated variable types; missing
    /// names fall back to default labels.
    /// </summary>
    private void CarregarProdutos(IdentidadeTipoControladorPulverizacao identidadeControlador) {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        Produtos.Clear();
        switch (identidadeControlador) {
        case IdentidadeTipoControladorPulverizacao.AplicacaoPosicionalLiquido:
        case IdentidadeTipoControladorPulverizacao.AplicacaoIncrementalLiquido:
        case IdentidadeTipoControladorPulverizacao.AplicacaoFixaLiquido:
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsLiquido.Produto1);
            break;

        case IdentidadeTipoControladorPulverizacao.AplicacaoVariavelPosicionalLiquido:
        case IdentidadeTipoControladorPulverizacao.AplicacaoVariavelIncrementalLiquido:
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsLiquido.Produto1);
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP2 ?? StringsLiquido.Produto2);
            break;

        case IdentidadeTipoControladorPulverizacao.AplicacaoElevadaVariavelPosicionalLiquido:
        case IdentidadeTipoControladorPulverizacao.AplicacaoElevadaVariavelIncrementalLiquido:
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsLiquido.Produto1);
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP2 ?? StringsLiquido.Produto2);
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP3 ?? StringsLiquido.Produto3);
            break;
        }
        // When the first name differs from the current selection, the setter runs
        // OnProdutoSelecionadoChanged, which loads that product's data.
        ProdutoSelecionado = Produtos[0];
    }

    /// <summary>
    /// Ignored while a test runs. Any previous results are cleared first, and the test starts only
    /// with a positive dose and speed and an accepted flow command.
    /// </summary>
    private async Task IniciarTeste() {
        if (TesteIniciado) {
            return;
        }

        TesteIniciado = false;
        ColetaIniciada = false;

        LimparColetas();

        if (DoseTeorica <= 0) {
            await MessageDialog.ShowAsync(StringsLiquido.InformeDoseTeorica, "Erro", EventLevel.Verbose).WithSync();
            return;
        }

        if (VelocidadeSimulada <= 0) {
            await MessageDialog.ShowAsync(StringsLiquido.InformeVelocidadeSimulada, "Erro", EventLevel.Verbose).WithSync();
            return;
        }

        // Expected volume over the test time. Example: 5 L/min for TempoTeste 120 gives 5 × 120 /
        // 60 = 10.
        LitrosTotalTeorico = LitrosTeorico * (TempoTeste / 60f);

        if (!await EnviarComandoControladorFluxo().WithSync()) {
            await MessageDialog.ShowAsync("Erro Iniciando Teste Controlador Fluxo \n" +
                "ID: " + IdentidadeControladorFluxoPrincipal?.ToString() + "\n" +
                "litros: " + LitrosTeorico.ToString(), "Erro", EventLevel.Verbose).WithSync();
            return;
        }

        // Product selection stays locked until the test is stopped, cleared or saved.
        SelecaoProdutoHabilitado = false;

        // The running flag is set before the valves open.
        TesteIniciado = true;
        await AlterarStatusValvulas(true).WithSync();

        EstadoCalibracao = EstadoCalibracao.Estabilizando;
    }

    /// <summary>
    /// Three cases: no test running only unlocks product selection; running without collection
    /// stops the flow, closes the valves and clears everything; running with collection finishes
    /// the test and keeps the samples.
    /// </summary>
    private async Task PararTeste() {
        if (!TesteIniciado) {
            SelecaoProdutoHabilitado = true;
            return;
        }

        // If the stop command fails here, the method returns with the test still marked as running
        // and the valves untouched.
        if (TesteIniciado && !ColetaIniciada) {
            if (!await EnviarComandoControladorFluxo(parar: true).WithSync()) {
                await MessageDialog.ShowAsync("Erro parar teste Controlador Fluxo \n" +
                    "ID: " + IdentidadeControladorFluxoPrincipal?.ToString() + "\n" +
                    "litros: " + LitrosTeorico.ToString(), "Erro", EventLevel.Verbose).WithSync();
                return;
            }

            await AlterarStatusValvulas(false).WithSync();
            LimparColetas();

            SelecaoProdutoHabilitado = true;
            return;
        }

        // The state flags change before the stop command, so the test shows as finished and
        // completed even if stopping the flow then fails.
        EstadoCalibracao = EstadoCalibracao.Finalizado;
        ColetaIniciada = true;
        TesteIniciado = false;
        TesteCompletado = true;

        if (!await EnviarComandoControladorFluxo(parar: true).WithSync()) {
            await MessageDialog.ShowAsync("Erro parar teste Controlador Fluxo \n" +
                "ID: " + IdentidadeControladorFluxoPrincipal?.ToString() + "\n" +
                "litros: " + LitrosTeorico.ToString(), "Erro", EventLevel.Verbose).WithSync();
            return;
        }

        await AlterarStatusValvulas(false).WithSync();
        // Live readings are zeroed so the screen does not show flow after the valves close.
        DoseReal = 0;
        LitrosAtuais = 0;
    }

    /// <summary>
    /// From here on ProcessarLeituraFluxo averages readings instead of waiting for stability; the
    /// timestamp is the start of the duration recorded on save.
    /// </summary>
    private void IniciarColeta() {
        ColetaIniciada = true;
        EstadoCalibracao = EstadoCalibracao.Coletando;
        inicioCalibracao = DateTime.Now;
    }

    /// <summary>
    /// Rejects missing, zero or negative volumes; otherwise adds the sample, recomputes the mean
    /// and derives NovoPulsos.
    /// </summary>
    private void AdicionarColeta() {
        if (MlColetado is null or <= 0) {
            ShowPopupNuloNegativo?.Execute(null);
            return;
        }

        Coletas.Add(MlColetado!.Value);
        MediaColetas = Coletas.Average();
        // New pulses = LitrosTeorico × PulsosAtuais / (mean mL × nozzles / 1000). Example: 5, 600,
        // 400 mL and 12 nozzles give 3000 / 4.8 = 625.
        var divisor = LitrosTeorico * PulsosAtuais;
        var quociente = MediaColetas * QuantidadeBicos / 1000;

        // When either term is zero, NovoPulsos keeps its previous value.
        if (divisor != 0 && quociente != 0) {
            NovoPulsos = divisor / quociente;
        }

        // Clearing the input makes OnMlColetadoChanged return early, so the add button stays
        // disabled until a new positive value is typed.
        MlColetado = null;
        AdicionarColetaHabilitar = false;
    }

    /// <summary>
    /// The output type is chosen from the first section's layout, so at least one section must
    /// exist.
    /// </summary>
    private Task AlterarStatusValvulas(bool status) {
        if (!UsaPonteH(ModeloControlador!.DispositivoControlando.SecoesComponente[0])) {
            return AlterarStatusValvulasTransistor(status);
        }

        return AlterarStatusValvulasPonteH(status);
    }

    /// <summary>
    /// The main valve is commanded first, possibly inverted, then each section valve with the
    /// requested state, one send awaited at a time.
    /// </summary>
    private async Task AlterarStatusValvulasPonteH(bool status) {
        var statusPonte = inverterValvulaGeral ? !status : status;

        await AlterarComando(IdentidadeValvulaGeral!, NovoComando(statusPonte)).WithSync();

        foreach (var identidade in IdentidadeValvulas) {
            await AlterarComando(identidade, NovoComando(status)).WithSync();
        }
    }

    /// <summary>
    /// Same order as the H-bridge path: main valve first with optional inversion, then each section
    /// valve.
    /// </summary>
    private async Task AlterarStatusValvulasTransistor(bool status) {
        var statusTransistor = inverterValvulaGeral ? !status : status;

        await AlterarComandoTransistor(IdentidadeValvulaGeral!, NovoTransistor(statusTransistor)).WithSync();

        foreach (var identidade in IdentidadeValvulas) {
            await AlterarComandoTransistor(identidade, NovoTransistor(status)).WithSync();
        }
    }

    /// <summary>
    /// Full reset: live values, averages, counters, samples, the new pulse value and the state
    /// flags, with product selection unlocked again.
    /// </summary>
    private void LimparColetas() {
        DoseReal = 0;
        LitrosAtuais = 0;
        LitrosMedio = 0;
        LitrosTotalTeorico = 0;
        NovoPulsos = 0;
        MediaColetas = 0;
        contadorEventos = 0;
        litrosAcumulado = 0;
        Coletas.Clear();
        EstadoCalibracao = EstadoCalibracao.NaoInicializado;
        TesteCompletado = false;
        TesteIniciado = false;
        SelecaoProdutoHabilitado = true;
    }

    /// <summary>
    /// The stopwatch starts on the first steady reading after a reset and reports success once 5
    /// seconds have passed.
    /// </summary>
    private bool FluxometroEstabilizouPorTempoSuficiente() {
        if (!tempoEstavelFluxometro.IsRunning) {
            tempoEstavelFluxometro.Restart();
        }

        return tempoEstavelFluxometro.Elapsed >= TimeSpan.FromSeconds(5);
    }

    private void OnVelocidadeSimuladaChanged() {
        velocidadeMs = VelocidadeSimulada * 1000 / 3600;
        OnPropertyChanged(nameof(LitrosTeorico));
    }

    /// <summary>
    /// The base data is loaded synchronously; the hardware-specific load is started without
    /// awaiting it.
    /// </summary>
    private void OnProdutoSelecionadoChanged() {
        ObterDadosCalibracaoBase();
        ObterDadosEspecificos().Forget();
    }

    /// <summary>
    /// Loads the selected product: its index, dose, nozzle count, width, speed and main-valve
    /// inversion, and the flow controller, main valve and section valves in its slots.
    /// </summary>
    private void ObterDadosCalibracaoBase() {
        // Fails unless a controller model has been stored.
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        IndiceProduto = Produtos.IndexOf(ProdutoSelecionado);
        (float? doseTeorica, int? quantidadeBicos, bool? inverterValvula) = IndiceProduto switch {
            0 => (ModeloControlador.Sensores.DoseTeoricaP1, ModeloControlador.Parametros.QuantidadeDeBicosP1, ModeloControlador.Parametros.InverterValvulaP1),
            1 => (ModeloControlador.Sensores.DoseTeoricaP2, ModeloControlador.Parametros.QuantidadeDeBicosP2, ModeloControlador.Parametros.InverterValvulaP2),
            2 => (ModeloControlador.Sensores.DoseTeoricaP3, ModeloControlador.Parametros.QuantidadeDeBicosP3, ModeloControlador.Parametros.InverterValvulaP3),
            _ => throw new ArgumentOutOfRangeException(nameof(ProdutoSelecionado), "Índice deve ser entre 1 e 3.")
        };
        // Missing values default to a dose of 25, one nozzle per section, speed 10 and no
        // main-valve inversion; each assignment refreshes LitrosTeorico.
        DoseTeorica = doseTeorica ?? 25;
        QuantidadeBicos = quantidadeBicos ?? ModeloControlador.DispositivoControlando.Secoes.Count;
        LarguraAplicacao = ModeloControlador.Largura.Value;
        VelocidadeSimulada = ModeloControlador.Parametros.VelocidadeSimulada ?? 10;
        inverterValvulaGeral = inverterValvula ?? false;

        var dispositivo = ModeloControlador.DispositivoControlando;
        IdentidadeControladorFluxoPrincipal = ObterControladorFluxoPrincipal(dispositivo, IndiceProduto);
        IdentidadeValvulaGeral = ObterControladorValvulaGeral(dispositivo, IndiceProduto);
        // The section valve slots depend on whether the first section is wired as H-bridge or
        // transistor.
        IdentidadeValvulas = UsaPonteH(dispositivo.SecoesComponente[0])
            ? ObterTodasValvulasPonteH(dispositivo.SecoesComponente, IndiceProduto)
            : ObterTodasValvulasTransistor(dispositivo.SecoesComponente, IndiceProduto);
    }

    /// <summary>
    /// A positive volume enables adding it and marks the test completed, so the back command warns
    /// about unsaved results.
    /// </summary>
    private void OnMlColetadoChanged() {
        if (MlColetado is null or <= 0) {
            return;
        }

        AdicionarColetaHabilitar = MlColetado is not null and > 0;
        TesteCompletado = true;
    }

    /// <summary>
    /// Both commands use 100 and differ only in which of the two flags is set.
    /// </summary>
    internal static ComandoSaidaPonteH NovoComando(bool s) => s ?
            new ComandoSaidaPonteH(100, true, false) :
            new ComandoSaidaPonteH(100, false, true);

    /// <summary>
    /// The command goes to the controlling device that owns the component.
    /// </summary>
    private Task<AvisosSaidaPonteH> AlterarComando(IdentidadeComponente identidade, ComandoSaidaPonteH comando) =>
        Bus.Send(new AlterarComandoSaidaPonteH(ModeloControlador!.DispositivoControlando.Identidade.IdentidadeDispositivo, identidade, comando));

    /// <summary>
    /// On sends 100 and off sends 0.
    /// </summary>
    internal static ComandoSaidaTransistor NovoTransistor(bool s) => new(s ? 100 : 0);

    private Task<AvisosSaidaTransistor> AlterarComandoTransistor(IdentidadeComponente identidade, ComandoSaidaTransistor comando) =>
        Bus.Send(new AlterarComandoSaidaTransistor(ModeloControlador!.DispositivoControlando.Identidade.IdentidadeDispositivo, identidade, comando));
}
