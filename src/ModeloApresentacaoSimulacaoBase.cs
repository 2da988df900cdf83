/*
 * Drives a simulation screen for a liquid spraying controller, built on top of a controller model
 * that the base class supplies when the run starts. OnRunStarting builds the list of section
 * states first, then one to three products, each with its own per-section valve states, and only
 * then picks the first product and the start speed. User commands change the simulated speed,
 * dose, flow limits, sections and valves. Valve commands go over the Bus as H-bridge or transistor
 * output commands, and flow commands go to the subclass's EnviarComandoControladorFluxo. Two
 * dictionaries map valve identities back to products and sections, so a failed valve command can
 * mark what lost communication.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Solribex.Dominio.Mensagens;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Presentation.View;
using Solribex.Mathematics.Model;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Validation;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

public abstract partial class ModeloApresentacaoSimulacaoBase : ModeloApresentacaoBase<ModeloControladorPulverizacao>, IDisposable
{
    /// <summary>
    /// Power percent sent while a power button is held; the sign of the button picks the direction,
    /// so the value becomes +80 or -80.
    /// </summary>
    private const int PotenciaInicial = 80;

    /// <summary>
    /// Holds the flow-event registration and every SimulacaoStatusSecao created while loading; all
    /// of them are released together in OnRunFinishing.
    /// </summary>
    private readonly DisposableContainer disposables = new();

    /// <summary>
    /// Starts as an empty read-only view so bindings have a collection before CarregarSecoes
    /// replaces it.
    /// </summary>
    private ReadOnlyObservableCollection<StatusSecaoControlador> _secoes =
        new(new ObservableCollection<StatusSecaoControlador>());

    private ReadOnlyObservableCollection<SimulacaoProduto> _produtos = new(new ObservableCollection<SimulacaoProduto>());
    /// <summary>
    /// Section valve identity to its section state, filled by CarregarStatusSecoes for non-null,
    /// non-zero identities; Dictionary.Add throws if two sections share an identity.
    /// </summary>
    private readonly Dictionary<IdentidadeComponente, SimulacaoStatusSecao> valvulaPorSecao = [];
    /// <summary>
    /// General valve identity to its product, filled at the end of CarregarProdutos; read when a
    /// valve command fails.
    /// </summary>
    private readonly Dictionary<IdentidadeComponente, SimulacaoProduto> valvulaGeralPorProduto = [];

    private bool _status;
    private double _largura;
    private bool _manual;
    private bool _incrementarPotenciaPressionado;
    private bool _decrementarPotenciaPressionado;

    private bool _habilitaDecrementoPotencia;
    private bool _habilitaIncrementoPotencia;
    /// <summary>
    /// Speed buttons start enabled because the speed is only clamped once
    /// OnVelocidadeSimuladaChanged runs.
    /// </summary>
    private bool _habilitaDecrementoVelocidade = true;
    private bool _habilitaIncrementoVelocidade = true;
    private bool _habilitaBotaoManual;
    private float _velocidadeSimulada;
    private float? _novaVelocidadeSimulada;
    private float? _novaDoseTeorica;
    private float? _novaVazaoMaxima;
    private float? _novaVazaoMinima;
    private bool _habilitaDefinirValor = true;
    private bool _habilitaDefinirVazaoMaxima = true;
    private bool _habilitaDefinirVazaoMinima = true;
    private bool _visivelSalvarVazaoMinima = true;
    private bool _salvouVazaoMinima = true;
    private SimulacaoProduto _produto1 = null!;
    private SimulacaoProduto _produto2 = null!;
    private SimulacaoProduto _produto3 = null!;
    private SimulacaoProduto _produtoSelecionado = null!;
    private ModeloControladorPulverizacao _modeloControlador;
    private bool _habilitaTrocaProduto = true;
    protected ModeloApresentacaoSimulacaoBase(
        Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController)
        : base(bus, messageDialog, synchronizatonContext, navigationController)
    {
        // Speed moves in 0.5 km/h steps; the VelocidadeSimulada setter clamps the result to
        // 0..99.9.
        ComandoIncrementarVelocidade = new SynchronizedCommand(() => VelocidadeSimulada += 0.5f);
        ComandoDecrementarVelocidade = new SynchronizedCommand(() => VelocidadeSimulada -= 0.5f);
        ComandoAlterarStatusTodasSecoes = new SynchronizedCommand(FuncaoAlterarStatusTodasSecoes);
        ComandoAlterarStatusSecao = new SynchronizedCommand(FuncaoAlterarStatusSecao);
        ComandoAlterarDose = new SynchronizedCommand(FuncaoAlterarDose);
        ComandoAlterarVazaoMinima = new SynchronizedCommand(FuncaoAlterarVazaoMinima);
        ComandoSalvarVazaoMinima = new SynchronizedCommand(FuncaoSalvarVazaoMinima);
        ComandoAlterarVazaoMaxima = new SynchronizedCommand(FuncaoAlterarVazaoMaxima);
        // The parameter decides the target: a product switches its general valve and honours its
        // InverterValvula flag, while a section switches its own valve with no inversion, and only
        // when it belongs to the selected product and has a valve identity.
        ComandoAlterarStatusValvula = new SynchronizedCommand(o =>
        {
            if (o is SimulacaoProduto produto)
            {
                FuncaoAlterarStatusValvula(produto.Status, produto.IdentidadeValvulaGeral!, produto.InverterValvula).Forget();
            }
            else if (o is SimulacaoStatusSecao secao &&
                     secao.IdentidadeValvula != null &&
                     secao.NumeroProduto == ProdutoSelecionado.NumeroProduto)
            {
                FuncaoAlterarStatusValvula(secao.Status, secao.IdentidadeValvula, false).Forget();
            }
        }, SynchronizationBehavior.Asynchronous);
        // The parameter is cast directly, so anything other than a SimulacaoProduto throws
        // InvalidCastException.
        ComandoAlterarLpmFluxo = new SynchronizedCommand(o => FuncaoAtualizarFluxoEletronica((SimulacaoProduto)o),
            SynchronizationBehavior.Asynchronous);
    }

    public ICommand ComandoIncrementarVelocidade { get; }
    public ICommand ComandoDecrementarVelocidade { get; }
    public ICommand ComandoAlterarDose { get; }
    public ICommand ComandoAlterarVazaoMinima { get; }
    public ICommand ComandoSalvarVazaoMinima { get; }
    public ICommand ComandoAlterarVazaoMaxima { get; }
    public ICommand ComandoAlterarStatusTodasSecoes { get; }
    public ICommand ComandoAlterarStatusSecao { get; }
    public ICommand ComandoAlterarLpmFluxo { get; }
    public ICommand ComandoAlterarStatusValvula { get; }

    /// <summary>
    /// Raises OnStatusChanged before the property notification, so the dependent enable flags
    /// already hold their new values when the view reacts to Status.
    /// </summary>
    public bool Status
    {
        get => _status;
        set
        {
            if (_status == value)
                return;

            _status = value;
            OnStatusChanged();
            OnPropertyChanged();
        }
    }

    public double Largura
    {
        get => _largura;
        set
        {
            if (_largura == value)
                return;

            _largura = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// OnManualChanged passes the new mode to the selected product and, when manual mode is
    /// switched off, sends the flow again in litres per minute.
    /// </summary>
    public bool Manual
    {
        get => _manual;
        set
        {
            if (_manual == value)
                return;

            _manual = value;
            OnManualChanged();
            OnPropertyChanged();
        }
    }

    public bool HabilitaBotaoManual
    {
        get => _habilitaBotaoManual;
        set
        {
            if (_habilitaBotaoManual == value)
                return;

            _habilitaBotaoManual = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Pressing the button starts sending power and releasing it stops; see
    /// AoAlterarPotenciaPressionado.
    /// </summary>
    public bool IncrementarPotenciaPressionado
    {
        get => _incrementarPotenciaPressionado;
        set
        {
            if (_incrementarPotenciaPressionado == value)
                return;

            _incrementarPotenciaPressionado = value;
            OnIncrementarPotenciaPressionadoChanged();
            OnPropertyChanged();
        }
    }

    public bool DecrementarPotenciaPressionado
    {
        get => _decrementarPotenciaPressionado;
        set
        {
            if (_decrementarPotenciaPressionado == value)
                return;

            _decrementarPotenciaPressionado = value;
            OnDecrementarPotenciaPressionadoChanged();
            OnPropertyChanged();
        }
    }

    public bool HabilitaDecrementoPotencia
    {
        get => _habilitaDecrementoPotencia;
        set
        {
            if (_habilitaDecrementoPotencia == value)
                return;

            _habilitaDecrementoPotencia = value;
            OnPropertyChanged();
        }
    }

    public bool HabilitaIncrementoPotencia
    {
        get => _habilitaIncrementoPotencia;
        set
        {
            if (_habilitaIncrementoPotencia == value)
                return;

            _habilitaIncrementoPotencia = value;
            OnPropertyChanged();
        }
    }

    public bool HabilitaDecrementoVelocidade
    {
        get => _habilitaDecrementoVelocidade;
        set
        {
            if (_habilitaDecrementoVelocidade == value)
                return;

            _habilitaDecrementoVelocidade = value;
            OnPropertyChanged();
        }
    }

    public bool HabilitaIncrementoVelocidade
    {
        get => _habilitaIncrementoVelocidade;
        set
        {
            if (_habilitaIncrementoVelocidade == value)
                return;

            _habilitaIncrementoVelocidade = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Any assignment, including one from the speed commands, goes through
    /// OnVelocidadeSimuladaChanged, which clamps the value and recomputes the selected product's
    /// theoretical flow.
    /// </summary>
    public float VelocidadeSimulada
    {
        get => _velocidadeSimulada;
        set
        {
            if (_velocidadeSimulada == value)
                return;

            _velocidadeSimulada = value;
            OnVelocidadeSimuladaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Only updates whether the apply button is enabled; the speed itself changes through
    /// VelocidadeSimulada.
    /// </summary>
    public float? NovaVelocidadeSimulada
    {
        get => _novaVelocidadeSimulada;
        set
        {
            if (_novaVelocidadeSimulada == value)
                return;

            _novaVelocidadeSimulada = value;
            OnNovaVelocidadeSimuladaChanged();
            OnPropertyChanged();
        }
    }

    public float? NovaDoseTeorica
    {
        get => _novaDoseTeorica;
        set
        {
            if (_novaDoseTeorica == value)
                return;

            _novaDoseTeorica = value;
            OnNovaDoseTeoricaChanged();
            OnPropertyChanged();
        }
    }

    public float? NovaVazaoMaxima
    {
        get => _novaVazaoMaxima;
        set
        {
            if (_novaVazaoMaxima == value)
                return;

            _novaVazaoMaxima = value;
            OnNovaVazaoMaximaChanged();
            OnPropertyChanged();
        }
    }

    public float? NovaVazaoMinima
    {
        get => _novaVazaoMinima;
        set
        {
            if (_novaVazaoMinima == value)
                return;

            _novaVazaoMinima = value;
            OnNovaVazaoMinimaChanged();
            OnPropertyChanged();
        }
    }

    public bool HabilitaDefinirValor
    {
        get => _habilitaDefinirValor;
        set
        {
            if (_habilitaDefinirValor == value)
                return;

            _habilitaDefinirValor = value;
            OnPropertyChanged();
        }
    }

    public bool HabilitaDefinirVazaoMaxima
    {
        get => _habilitaDefinirVazaoMaxima;
        set
        {
            if (_habilitaDefinirVazaoMaxima == value)
                return;

            _habilitaDefinirVazaoMaxima = value;
            OnPropertyChanged();
        }
    }

    public bool HabilitaDefinirVazaoMinima
    {
        get => _habilitaDefinirVazaoMinima;
        set
        {
            if (_habilitaDefinirVazaoMinima == value)
                return;

            _habilitaDefinirVazaoMinima = value;
            OnPropertyChanged();
        }
    }

    public bool VisivelSalvarVazaoMinima
    {
        get => _visivelSalvarVazaoMinima;
        set
        {
            if (_visivelSalvarVazaoMinima == value)
                return;

            _visivelSalvarVazaoMinima = value;
            OnPropertyChanged();
        }
    }

    public bool SalvouVazaoMinima
    {
        get => _salvouVazaoMinima;
        set
        {
            if (_salvouVazaoMinima == value)
                return;

            _salvouVazaoMinima = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Products are set only during loading; the private setters compare with Equals and notify
    /// only on change.
    /// </summary>
    public SimulacaoProduto Produto1
    {
        get => _produto1;
        private set
        {
            if (Equals(_produto1, value))
                return;

            _produto1 = value;
            OnPropertyChanged();
        }
    }

    public SimulacaoProduto Produto2
    {
        get => _produto2;
        private set
        {
            if (Equals(_produto2, value))
                return;

            _produto2 = value;
            OnPropertyChanged();
        }
    }

    public SimulacaoProduto Produto3
    {
        get => _produto3;
        private set
        {
            if (Equals(_produto3, value))
                return;

            _produto3 = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Set once, to the first product, in OnRunStarting; the speed, power, dose and limit handlers
    /// all act on this product.
    /// </summary>
    public SimulacaoProduto ProdutoSelecionado
    {
        get => _produtoSelecionado;
        private set
        {
            if (Equals(_produtoSelecionado, value))
                return;

            _produtoSelecionado = value;
            OnPropertyChanged();
        }
    }

    public bool HabilitaTrocaProduto
    {
        get => _habilitaTrocaProduto;
        set
        {
            if (_habilitaTrocaProduto == value)
                return;

            _habilitaTrocaProduto = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// One entry per section of the controlled device. Every product's SimulacaoStatusSecao for the
    /// same index refers to the same entry here, so a section's status is shared across all
    /// products.
    /// </summary>
    public ReadOnlyObservableCollection<StatusSecaoControlador> Secoes
    {
        get => _secoes;
        private set
        {
            if (ReferenceEquals(_secoes, value))
                return;

            _secoes = value;
            OnPropertyChanged();
        }
    }

    public ReadOnlyObservableCollection<SimulacaoProduto> Produtos
    {
        get => _produtos;
        private set
        {
            if (ReferenceEquals(_produtos, value))
                return;

            _produtos = value;
            OnPropertyChanged();
        }
    }

    protected ModeloControladorPulverizacao ModeloControlador
    {
        get => _modeloControlador;
        private set
        {
            if (ReferenceEquals(_modeloControlador, value))
                return;

            _modeloControlador = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Tells whether the controller accepts manual power commands; it gates the manual and power
    /// buttons in OnStatusChanged.
    /// </summary>
    protected abstract bool SuportaPotencia { get; }

    /// <summary>
    /// The order matters. ModeloControlador must be set before loading, CarregarSecoes must run
    /// before CarregarProdutos because CarregarStatusSecoes reads Secoes[indice], and
    /// ProdutoSelecionado must be set before VelocidadeSimulada because the speed handler
    /// dereferences it.
    /// </summary>
    protected override async Task OnRunStarting(ModeloControladorPulverizacao input)
    {
        Requires.NotNull(input);

        ModeloControlador = input;

        disposables.Add(RegistrarEventoControladorFluxo());

        CarregarSecoes();

        CarregarProdutos(ModeloControlador.Identidade);

        await CarregarDadosControladorEspecifico().WithSync();

        // When the controller type matched no case in CarregarProdutos, Produtos is still the
        // empty initial view and this indexer throws.
        ProdutoSelecionado = Produtos[0];
        // Uses the saved simulated speed, or 10 km/h when none is stored; the setter then computes
        // the first theoretical flow.
        VelocidadeSimulada = ModeloControlador.Parametros.VelocidadeSimulada ?? 10f;
        // Copying the product's values into the edit fields also fires their handlers: the apply
        // button for the dose is enabled, and the two limit buttons are checked against each
        // other.
        NovaDoseTeorica = ProdutoSelecionado.DoseTeorica;
        NovaVazaoMaxima = ProdutoSelecionado.VazaoMaxima;
        NovaVazaoMinima = ProdutoSelecionado.VazaoMinima;

        if (!SuportaPotencia)
            HabilitaBotaoManual = false;
    }

    /// <summary>
    /// Closes the selected product and all sections before leaving while the simulation is running.
    /// </summary>
    protected override Task TaskComandoVoltar()
    {
        if (Status)
            FecharValvulas();

        return base.TaskComandoVoltar();
    }

    /// <summary>
    /// While running, power is first brought back to zero, then the registrations and section
    /// states are disposed.
    /// </summary>
    protected override async Task OnRunFinishing()
    {
        if (Status)
            await FuncaoPararEnvioPotencia().WithSync();

        disposables.Dispose();
    }

    protected virtual Task CarregarDadosControladorEspecifico() => Task.CompletedTask;

    /// <summary>
    /// Returns false when the flow controller did not take the command;
    /// FuncaoAtualizarFluxoEletronica then marks the product as having no communication. This
    /// overload carries a flow in litres per minute, and the other overload carries a power
    /// percent.
    /// </summary>
    protected abstract Task<bool> EnviarComandoControladorFluxo(
        IdentidadeComponente identidadeComponente,
        float litrosPorMinuto,
        bool parar = false);

    protected abstract Task<bool> EnviarComandoControladorFluxo(
        IdentidadeComponente identidadeComponente,
        Percent potencia,
        bool parar = false);

    /// <summary>
    /// Called once per run; the returned handle goes into disposables and is released in
    /// OnRunFinishing.
    /// </summary>
    protected abstract IDisposable RegistrarEventoControladorFluxo();

    /// <summary>
    /// Finds the product by its main flow controller identity and ignores unknown identities. The
    /// dose update is posted to the captured SynchronizationContext rather than run on the calling
    /// thread.
    /// </summary>
    protected void RetornoEventoFluxoPrincipal(IdentidadeComponente identidadeFluxoPrincipal, float litrosPorMinuto)
    {
        var produto = Produtos
            .FirstOrDefault(p => p.IdentidadeControladorFluxoPrincipal == identidadeFluxoPrincipal);

        if (produto == null)
            return;

        SynchronizationContext.Post(_ => { produto.AtualizarDosagemAplicada(litrosPorMinuto); }, null);
    }

    /// <summary>
    /// Creates one StatusSecaoControlador per component section, numbered from 0, with both flags
    /// false and every other value null.
    /// </summary>
    private void CarregarSecoes()
    {
        var secoes = new ObservableCollection<StatusSecaoControlador>();

        for (byte indice = 0; indice < ModeloControlador.DispositivoControlando.SecoesComponente.Count; indice++)
            secoes.Add(new StatusSecaoControlador(indice, false, false, null, null, null, null, null, null, null, null));

        Secoes = new ReadOnlyObservableCollection<StatusSecaoControlador>(secoes);
    }

    /// <summary>
    /// Only the listed controller types load products: single types get one product, dosers two and
    /// triple dosers three. Any other type leaves Produtos unchanged. Afterwards every product that
    /// has a general valve is indexed for the failure handling in FuncaoAlterarStatusValvula.
    /// </summary>
    private void CarregarProdutos(IdentidadeTipoControladorPulverizacao identidade)
    {
        switch (identidade)
        {
            case IdentidadeTipoControladorPulverizacao.Pressurizado:
            case IdentidadeTipoControladorPulverizacao.Magnetico:
            case IdentidadeTipoControladorPulverizacao.EletronicaTransistor:
                CarregarDados1();
                Produtos = new ReadOnlyObservableCollection<SimulacaoProduto>(new ObservableCollection<SimulacaoProduto>
                {
                    Produto1
                });
                break;

            case IdentidadeTipoControladorPulverizacao.DosadorPressurizado:
            case IdentidadeTipoControladorPulverizacao.DosadorFluxoDireto:
                CarregarDados1();
                CarregarDados2();
                Produtos = new ReadOnlyObservableCollection<SimulacaoProduto>(new ObservableCollection<SimulacaoProduto>
                {
                    Produto1,
                    Produto2
                });
                break;
            case IdentidadeTipoControladorPulverizacao.DosadorPressurizadoTriplo:
            case IdentidadeTipoControladorPulverizacao.DosadorFluxoDiretoTriplo:
                CarregarDados1();
                CarregarDados2();
                CarregarDados3();
                Produtos = new ReadOnlyObservableCollection<SimulacaoProduto>(new ObservableCollection<SimulacaoProduto>
                {
                    Produto1,
                    Produto2,
                    Produto3
                });
                break;
        }

        foreach (var produto in Produtos)
        {
            if (produto.IdentidadeValvulaGeral != null)
                valvulaGeralPorProduto.Add(produto.IdentidadeValvulaGeral, produto);
        }

    }

    /// <summary>
    /// Builds the valve view of one product, one entry per section. The valve comes from the
    /// transistor or the H-bridge mapping, depending on PreferenciaTransistor; for example, product
    /// 2 with the transistor preference takes ComponenteTeorico3 of each section. NumeroSecao is
    /// 1-based, while the index into Secoes is 0-based.
    /// </summary>
    private ReadOnlyObservableCollection<SimulacaoStatusSecao> CarregarStatusSecoes(int numeroProduto)
    {
        var statusSecoes = new ObservableCollection<SimulacaoStatusSecao>();

        for (byte indice = 0; indice < ModeloControlador.DispositivoControlando.SecoesComponente.Count; indice++)
        {
            var habilitaDefinitivo = ModeloControlador.ParametrosSecaoEditavel[indice];

            var secao = ModeloControlador.DispositivoControlando.Secoes[indice];

            var secaoComponente = ModeloControlador.DispositivoControlando.SecoesComponente[indice];

            var identidadeValvula =
                ModeloControlador.Parametros.PreferenciaTransistor.GetValueOrDefault()
                    ? ObterValvulaTransistor(secaoComponente, numeroProduto)
                    : ObterValvulaPonteH(secaoComponente, numeroProduto);

            var statusSecaoControlador = Secoes[indice];

            var statusSecao = new SimulacaoStatusSecao
            {
                IdentidadeValvula = identidadeValvula,
                NumeroProduto = numeroProduto,
                NumeroSecao = (byte)(indice + 1),
                Largura = secao.Largura,
                SecaoControlador = statusSecaoControlador,
                ComandoAbrirFecharValvula = ComandoAlterarStatusValvula,
            };

            // An identity with Valor 0 is not indexed, so a failure on it never marks a section.
            if (identidadeValvula != null &&
                identidadeValvula.Valor != 0)
                valvulaPorSecao.Add(identidadeValvula, statusSecao);

            // Each section state is disposed with the rest of the run's resources.
            disposables.Add(statusSecao);

            statusSecoes.Add(statusSecao);
        }

        return new ReadOnlyObservableCollection<SimulacaoStatusSecao>(statusSecoes);
    }

    /// <summary>
    /// Flips Status first so that OnStatusChanged updates the buttons, then opens or closes the
    /// selected product and every section to match.
    /// </summary>
    private void FuncaoAlterarStatusTodasSecoes()
    {
        Status = !Status;

        if (!Status)
        {
            FecharValvulas();
            return;
        }

        AbrirValvulas();
    }

    /// <summary>
    /// An empty field is ignored. After applying, the button stays off until the dose is edited
    /// again, because OnNovaDoseTeoricaChanged re-enables it.
    /// </summary>
    private void FuncaoAlterarDose()
    {
        if (!NovaDoseTeorica.HasValue)
            return;

        ProdutoSelecionado.DoseTeorica = NovaDoseTeorica.Value;
        HabilitaDefinirValor = false;
    }

    /// <summary>
    /// An empty field counts as 0. When the set point minimum is null, the lifted comparison is
    /// false and no lower limit is checked. For example, with a minimum of 2.0 an entry of 1.5
    /// shows the out-of-limit message and changes nothing.
    /// </summary>
    private void FuncaoAlterarVazaoMinima()
    {
        NovaVazaoMinima ??= 0;

        if (NovaVazaoMinima < ProdutoSelecionado.LpmSetPointMin)
        {
            ExibirMensagemVazaoForaDoLimite(true, NovaVazaoMinima.Value, ProdutoSelecionado.LpmSetPointMin.Value,
                ProdutoSelecionado.Nome);
            return;
        }

        // The new minimum is only held in memory: the save button appears and
        // FuncaoSalvarVazaoMinima persists it. The maximum's enable flag is checked again because
        // the minimum it is compared with has changed.
        ProdutoSelecionado.VazaoMinima = NovaVazaoMinima.Value;
        SalvouVazaoMinima = false;
        VisivelSalvarVazaoMinima = true;
        HabilitaDefinirVazaoMinima = false;

        OnNovaVazaoMaximaChanged();
    }

    /// <summary>
    /// Mirrors FuncaoAlterarVazaoMinima against the set point maximum. There is no save step here,
    /// and the minimum's enable flag is checked again afterwards.
    /// </summary>
    private void FuncaoAlterarVazaoMaxima()
    {
        NovaVazaoMaxima ??= 0;

        if (NovaVazaoMaxima > ProdutoSelecionado.LpmSetPointMax)
        {
            ExibirMensagemVazaoForaDoLimite(false, NovaVazaoMaxima.Value, ProdutoSelecionado.LpmSetPointMax.Value,
                ProdutoSelecionado.Nome);
            return;
        }

        ProdutoSelecionado.VazaoMaxima = NovaVazaoMaxima.Value;
        HabilitaDefinirVazaoMaxima = false;
        OnNovaVazaoMinimaChanged();
    }

    /// <summary>
    /// Only an explicit No cancels; any other dialog result writes the selected product's minimum
    /// into its P1, P2 or P3 field and saves the configuration. A product number outside 1..3
    /// writes nothing but still saves.
    /// </summary>
    private async Task FuncaoSalvarVazaoMinima()
    {
        var resultadoSolicitacao = await MessageDialog.ShowQuestionAsync(StringsLiquido.SalvarVazaoMinimaConteudo,
                StringsLiquido.SalvarVazaoMinimaTitulo, MessageDialogResult.Memorize).WithSync();

        if (resultadoSolicitacao == MessageDialogResult.No)
            return;

        switch (ProdutoSelecionado.NumeroProduto)
        {
            case 1:
                ModeloControlador.ParametrosEditaveis.VazaoMinimoP1 = ProdutoSelecionado.VazaoMinima;
                break;
            case 2:
                ModeloControlador.ParametrosEditaveis.VazaoMinimoP2 = ProdutoSelecionado.VazaoMinima;
                break;
            case 3:
                ModeloControlador.ParametrosEditaveis.VazaoMinimoP3 = ProdutoSelecionado.VazaoMinima;
                break;
        }

        await ModeloControlador.SalvarConfiguracao().WithSync();

        SalvouVazaoMinima = true;
        VisivelSalvarVazaoMinima = false;
    }

    /// <summary>
    /// The argument is parsed from its text as a 0-based index, so "2" toggles the third section,
    /// and anything unparsable or out of range is ignored. The selected product's theoretical flow
    /// is then recomputed at the current speed.
    /// </summary>
    private async Task FuncaoAlterarStatusSecao(object arg)
    {
        if (arg == null || !byte.TryParse(arg.ToString(), out var numeroSecao))
            return;

        if (numeroSecao >= Secoes.Count)
            return;

        Secoes[numeroSecao].Status = !Secoes[numeroSecao].Status;

        ProdutoSelecionado.AtualizarLitrosPorMinutoTeorico(new KilometrePerHour(VelocidadeSimulada));
    }


    /// <summary>
    /// A press sends power in the button's direction (+1 or -1); a release returns power to zero.
    /// </summary>
    private void AoAlterarPotenciaPressionado(bool pressionado, int sinal)
    {
        if (pressionado)
            EnviarSinalPotencia(sinal);
        else
            FuncaoPararEnvioPotencia();
    }

    /// <summary>
    /// For example, sinal -1 sets the theoretical power to -80 percent before sending it.
    /// </summary>
    private async Task EnviarSinalPotencia(int sinal)
    {
        if (ProdutoSelecionado == null)
            return;

        ProdutoSelecionado.PotenciaTeorica = new Percent(PotenciaInicial * sinal);

        await FuncaoAtualizarFluxoEletronica(ProdutoSelecionado).WithSync();
    }

    /// <summary>
    /// Sets power to 0 and waits 400 ms before sending it, so the zero command leaves after that
    /// delay.
    /// </summary>
    private async Task FuncaoPararEnvioPotencia()
    {
        if (ProdutoSelecionado == null)
            return;

        ProdutoSelecionado.PotenciaTeorica = new Percent(0);

        await Task.Delay(400).WithSync();

        await FuncaoAtualizarFluxoEletronica(ProdutoSelecionado).WithSync();
    }

    /// <summary>
    /// In manual mode the power percent is sent; otherwise the theoretical litres per minute are
    /// sent. A refusal sets SemComunicacao and leaves Processando unchanged, and an acceptance sets
    /// Processando.
    /// </summary>
    private async Task FuncaoAtualizarFluxoEletronica(SimulacaoProduto produto)
    {
        if (produto.Manual)
        {
            if (!await EnviarComandoControladorFluxo(produto.IdentidadeControladorFluxoPrincipal, produto.PotenciaTeorica).WithSync())
            {
                produto.SemComunicacao = true;
                return;
            }

            produto.Processando = true;
            return;
        }

        if (!await EnviarComandoControladorFluxo(produto.IdentidadeControladorFluxoPrincipal, produto.LitrosPorMinutoTeorico).WithSync())
        {
            produto.SemComunicacao = true;
            return;
        }

        produto.Processando = true;
    }

    /// <summary>
    /// Only switches the view state of the selected product and the sections; the device commands
    /// are sent through ComandoAlterarStatusValvula. The return value is always true.
    /// </summary>
    private bool AbrirValvulas()
    {
        ProdutoSelecionado.Status = true;

        foreach (var secao in Secoes)
        {
            secao.Status = true;
        }

        return true;
    }

    private bool FecharValvulas()
    {
        ProdutoSelecionado.Status = false;

        foreach (var secao in Secoes)
        {
            secao.Status = false;
        }

        return true;
    }

    /// <summary>
    /// A null identity does nothing. On failure, a general valve whose product has not already been
    /// flagged marks that product, flips the global Status through FuncaoAlterarStatusTodasSecoes
    /// and shows an error. A matching section is marked separately, so both lookups are tried.
    /// </summary>
    private async Task FuncaoAlterarStatusValvula(bool status, IdentidadeComponente identidadeValvula, bool inverterValvula = false)
    {
        if (identidadeValvula == null)
            return;

        var resposta = await (ModeloControlador.Parametros.PreferenciaTransistor.GetValueOrDefault()
            ? AlterarStatusValvulaTransistor(status, identidadeValvula, inverterValvula)
            : AlterarStatusValvulaPonteH(status, identidadeValvula, inverterValvula)).WithSync();

        if (resposta) return;

        if (valvulaGeralPorProduto.TryGetValue(identidadeValvula, out var produto) &&
            !produto.SemComunicacao)
        {
            produto.SemComunicacao = true;
            FuncaoAlterarStatusTodasSecoes();

            MessageDialog.ShowAsync(StringsLiquido.FalhaValvulaGeralConteudo,
                StringsLiquido.FalhaValvulaGeralTitulo, EventLevel.Error).Forget();
        }

        if (valvulaPorSecao.TryGetValue(identidadeValvula, out var secao))
        {
            secao.SemComunicacao = true;
        }
    }


    /// <summary>
    /// The effective state is status inverted when inverterValvula is set. For example, status true
    /// with inversion gives the (100, false, true) command. The command counts as done only when
    /// the Bus replies AlteradoSucesso.
    /// </summary>
    private async Task<bool> AlterarStatusValvulaPonteH(bool status, IdentidadeComponente identidadeValvula, bool inverterValvula =false)
    {
        var saidaPonteH = (inverterValvula ? !status : status)
            ? new ComandoSaidaPonteH(100f, true, false)
            : new ComandoSaidaPonteH(100f, false, true);

        var comando = new AlterarComandoSaidaPonteH(
            ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
            identidadeValvula,
            saidaPonteH);

        var resultado = await Bus.Send(comando).WithSync();

        return resultado == AvisosSaidaPonteH.AlteradoSucesso;
    }

    /// <summary>
    /// Transistor outputs have only full or none: the effective state (status XOR inverterValvula)
    /// maps to 100 or 0 percent.
    /// </summary>
    private async Task<bool> AlterarStatusValvulaTransistor(bool status, IdentidadeComponente identidadeValvula, bool inverterValvula = false)
    {
        var porcentagem = (inverterValvula ? !status : status) ? 100 : 0;

        var saidaTransistor = new ComandoSaidaTransistor(porcentagem);

        var comando = new AlterarComandoSaidaTransistor(
            ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
            identidadeValvula,
            saidaTransistor);

        var resultado = await Bus.Send(comando).WithSync();

        return resultado == AvisosSaidaTransistor.AlteradoSucesso;
    }

    /// <summary>
    /// Products 1, 2 and 3 map to the section's even components 0, 2 and 4; the transistor variant
    /// uses the odd ones. Any other number throws.
    /// </summary>
    private IdentidadeComponente? ObterValvulaPonteH(
        DispositivoControlandoComponenteSecao secao,
        int produto)

    {
        return produto switch
        {
            1 => secao.ComponenteTeorico0.IdentidadeComponente,
            2 => secao.ComponenteTeorico2.IdentidadeComponente,
            3 => secao.ComponenteTeorico4.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    private IdentidadeComponente? ObterValvulaTransistor(DispositivoControlandoComponenteSecao secao,
        int produto)
    {
        return produto switch
        {
            1 => secao.ComponenteTeorico1.IdentidadeComponente,
            2 => secao.ComponenteTeorico3.IdentidadeComponente,
            3 => secao.ComponenteTeorico5.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// The target is formatted with two decimals in the current culture, while the limit is
    /// formatted by the invariant culture of string.Format. The arguments fill positions 0
    /// (target), 1 (limit) and 2 (product name) of the chosen resource text.
    /// </summary>
    private void ExibirMensagemVazaoForaDoLimite(bool alertaMinimo, float lpmAlvo, float lpmLimite, string produto)
    {
        var mensagemEscolhida = alertaMinimo
            ? StringsLiquido.VazaoForaLimiteMinConteudo
            : StringsLiquido.VazaoForaLimiteMaxConteudo;

        var mensagem = string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            mensagemEscolhida,
           lpmAlvo.ToString("F2", System.Globalization.CultureInfo.CurrentCulture),
            lpmLimite,
            produto);
        MessageDialog.ShowAsync(
            mensagem,
            StringsLiquido.VazaoForaLimiteTitulo,
            EventLevel.Error).WithSync();
    }
    #region Acoes

    /// <summary>
    /// Product switching is allowed only while stopped. The manual button needs power support and a
    /// running simulation, and the power buttons also need manual mode.
    /// </summary>
    private void OnStatusChanged()
    {
        HabilitaTrocaProduto = !Status;
        HabilitaBotaoManual = SuportaPotencia && Status;
        HabilitaIncrementoPotencia = SuportaPotencia && Manual && Status;
        HabilitaDecrementoPotencia = SuportaPotencia && Manual && Status;
    }

    /// <summary>
    /// Unlike OnStatusChanged, the power buttons here depend only on Manual and Status.
    /// </summary>
    private void OnManualChanged()
    {
        HabilitaIncrementoPotencia = Manual && Status;
        HabilitaDecrementoPotencia = Manual && Status;
        if (ProdutoSelecionado != null)
        {
            ProdutoSelecionado.Manual = Manual;
            if (!Manual)
                FuncaoAtualizarFluxoEletronica(ProdutoSelecionado);
        }
    }

    private void OnNovaVelocidadeSimuladaChanged()
    {
        // Accepts 0 to 999 inclusive; a null value fails the pattern and disables the button. The
        // same flag also serves the dose button.
        HabilitaDefinirValor = NovaVelocidadeSimulada is >= 0f and <= 999;
    }

    private void OnNovaDoseTeoricaChanged()
    {
        // An edited dose enables its apply button again; an empty field leaves it off.
        HabilitaDefinirValor = NovaDoseTeorica.HasValue;
    }

    /// <summary>
    /// A null NovaVazaoMaxima makes the lifted comparison false, so an empty field keeps the button
    /// disabled.
    /// </summary>
    private void OnNovaVazaoMaximaChanged()
    {
        // The maximum can be applied only when it is not below the product's minimum.
        HabilitaDefinirVazaoMaxima = ProdutoSelecionado != null && NovaVazaoMaxima >= ProdutoSelecionado.VazaoMinima;
    }

    private void OnNovaVazaoMinimaChanged()
    {
        // The minimum can be applied only when it is not above the product's maximum.
        HabilitaDefinirVazaoMinima = ProdutoSelecionado != null && NovaVazaoMinima <= ProdutoSelecionado.VazaoMaxima;
    }

    /// <summary>
    /// Clamping assigns VelocidadeSimulada again, which re-enters the setter and this handler with
    /// the clamped value. For example, 99.9 + 0.5 = 100.4 becomes 99.9 and disables the increment
    /// button.
    /// </summary>
    private void OnVelocidadeSimuladaChanged()
    {
        if (VelocidadeSimulada < 0f)
            VelocidadeSimulada = 0f;
        if (VelocidadeSimulada > 99.9f)
            VelocidadeSimulada = 99.9f;

        HabilitaDecrementoVelocidade = VelocidadeSimulada > 0f;
        HabilitaIncrementoVelocidade = VelocidadeSimulada < 99.9f;

        ProdutoSelecionado.AtualizarLitrosPorMinutoTeorico(new KilometrePerHour(VelocidadeSimulada));
    }

    private void OnIncrementarPotenciaPressionadoChanged()
    {
        AoAlterarPotenciaPressionado(IncrementarPotenciaPressionado, 1);
    }

    private void OnDecrementarPotenciaPressionadoChanged()
    {
        AoAlterarPotenciaPressionado(DecrementarPotenciaPressionado, -1);
    }

    #endregion

    /// <summary>
    /// Forwards to the base disposal; the run's own resources are released in OnRunFinishing.
    /// </summary>
    void IDisposable.Dispose() => base.Dispose();

    /// <summary>
    /// Loads product 1. The dose falls back from the sensor value to the sensor goal's mean, then
    /// to 100; the nozzle count falls back to 6, tank capacity to 1000 and minimum tank percent to
    /// 10. InverterValvula, RetornoCalibrado and Largura are read with .Value and have no fallback.
    /// Building Secoes also fills valvulaPorSecao.
    /// </summary>
    private void CarregarDados1()
    {
        Produto1 = new SimulacaoProduto
        {
            NumeroProduto = 1,
            Nome = ModeloControlador.ParametrosEditaveis.NomeProdutoP1 ?? StringsLiquido.Produto1,
            DoseTeorica = ModeloControlador.Sensores.DoseTeoricaP1 ??
                          ModeloControlador.MetasSensor?.DoseTeoricaP1?.Media ?? 100f,
            MetaErroDose = ModeloControlador.MetasSensor?.ErroDaDoseP1 ??
                           new MetaSensor(0f, 5f, -10f, 10f),
            QuantidadeBicos = (int)(ModeloControlador.Parametros.QuantidadeDeBicosP1 ?? 6),
            TanqueAtual = ModeloControlador.Indicadores.NivelTanqueP1 ?? 0f,
            InverterValvula = ModeloControlador.Parametros.InverterValvulaP1!.Value,
            RetornoCalibrado = ModeloControlador.Parametros.RetornoCalibradoP1!.Value,
            VazaoMaxima = ModeloControlador.Parametros.VazaoMaximoP1 ?? 0f,
            VazaoMinima = ModeloControlador.Parametros.VazaoMinimoP1 ?? 0f,
            IdentidadeControladorFluxoPrincipal = ObterControladorFluxoPrincipal(1),
            IdentidadeValvulaGeral = ObterValvulaGeral(1),
            Secoes = CarregarStatusSecoes(1),
            ComandoAlterarStatusValvulaGeral = ComandoAlterarStatusValvula,
            ComandoAtualizarFluxoPrincipal = ComandoAlterarLpmFluxo,
            CapacidadeTanque = ModeloControlador.Parametros.TanqueP1 ?? 1000,
            PorcentagemTanqueMinimo = ModeloControlador.Parametros.PorcentagemNivelTanqueP1 ?? 10,
            Largura = ModeloControlador.Largura!.Value,
        };
    }

    /// <summary>
    /// Same defaults as product 1, using the P2 parameters and the second set of components.
    /// </summary>
    private void CarregarDados2()
    {
        Produto2 = new SimulacaoProduto
        {
            NumeroProduto = 2,
            Nome = ModeloControlador.ParametrosEditaveis.NomeProdutoP2 ?? StringsLiquido.Produto2,
            DoseTeorica = ModeloControlador.Sensores.DoseTeoricaP2 ??
                          ModeloControlador.MetasSensor?.DoseTeoricaP2?.Media ?? 100f,
            MetaErroDose = ModeloControlador.MetasSensor?.ErroDaDoseP2 ??
                           new MetaSensor(0f, 5f, -10f, 10f),
            QuantidadeBicos = (int)(ModeloControlador.Parametros.QuantidadeDeBicosP2 ?? 6),
            TanqueAtual = ModeloControlador.Indicadores.NivelTanqueP2 ?? 0f,
            InverterValvula = ModeloControlador.Parametros.InverterValvulaP2!.Value,
            RetornoCalibrado = ModeloControlador.Parametros.RetornoCalibradoP2!.Value,
            VazaoMaxima = ModeloControlador.Parametros.VazaoMaximoP2 ?? 0f,
            VazaoMinima = ModeloControlador.Parametros.VazaoMinimoP2 ?? 0f,
            IdentidadeControladorFluxoPrincipal = ObterControladorFluxoPrincipal(2),
            IdentidadeValvulaGeral = ObterValvulaGeral(2),
            Secoes = CarregarStatusSecoes(2),
            ComandoAlterarStatusValvulaGeral = ComandoAlterarStatusValvula,
            ComandoAtualizarFluxoPrincipal = ComandoAlterarLpmFluxo,
            CapacidadeTanque = ModeloControlador.Parametros.TanqueP2 ?? 1000,
            PorcentagemTanqueMinimo = ModeloControlador.Parametros.PorcentagemNivelTanqueP2 ?? 10,
            Largura = ModeloControlador.Largura!.Value
        };
    }

    /// <summary>
    /// Same defaults as product 1, using the P3 parameters, whose name is read from Parametros, and
    /// the third set of components.
    /// </summary>
    private void CarregarDados3()
    {
        Produto3 = new SimulacaoProduto
        {
            NumeroProduto = 3,
            Nome = ModeloControlador.Parametros.NomeProdutoP3 ?? StringsLiquido.Produto3,
            DoseTeorica = ModeloControlador.Sensores.DoseTeoricaP3 ??
                          ModeloControlador.MetasSensor?.DoseTeoricaP3?.Media ?? 100f,
            MetaErroDose = ModeloControlador.MetasSensor?.ErroDaDoseP3 ??
                           new MetaSensor(0f, 5f, -10f, 10f),
            QuantidadeBicos = (int)(ModeloControlador.Parametros.QuantidadeDeBicosP3 ?? 6),
            TanqueAtual = ModeloControlador.Indicadores.NivelTanqueP3 ?? 0f,
            InverterValvula = ModeloControlador.Parametros.InverterValvulaP3!.Value,
            RetornoCalibrado = ModeloControlador.Parametros.RetornoCalibradoP3!.Value,
            VazaoMaxima = ModeloControlador.Parametros.VazaoMaximoP3 ?? 0f,
            VazaoMinima = ModeloControlador.Parametros.VazaoMinimoP3 ?? 0f,
            IdentidadeControladorFluxoPrincipal = ObterControladorFluxoPrincipal(3),
            IdentidadeValvulaGeral = ObterValvulaGeral(3),
            Secoes = CarregarStatusSecoes(3),
            ComandoAlterarStatusValvulaGeral = ComandoAlterarStatusValvula,
            ComandoAtualizarFluxoPrincipal = ComandoAlterarLpmFluxo,
            CapacidadeTanque = ModeloControlador.Parametros.TanqueP3 ?? 1000,
            PorcentagemTanqueMinimo = ModeloControlador.Parametros.PorcentagemNivelTanqueP3 ?? 10,
            Largura = ModeloControlador.Largura!.Value,
        };
    }

    /// <summary>
    /// The main flow controller of products 1, 2 and 3 is the device's component 1, 3 or 5
    /// respectively; any other number throws.
    /// </summary>
    private IdentidadeComponente ObterControladorFluxoPrincipal(int produto)
    {
        return produto switch
        {
            1 => ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
            2 => ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente,
            3 => ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// The general valve of products 1, 2 and 3 is the device's component 2, 4 or 6 respectively;
    /// any other number throws.
    /// </summary>
    private IdentidadeComponente ObterValvulaGeral(int produto)
    {
        return produto switch
        {
            1 => ModeloControlador.DispositivoControlando.ComponenteTeorico2.IdentidadeComponente,
            2 => ModeloControlador.DispositivoControlando.ComponenteTeorico4.IdentidadeComponente,
            3 => ModeloControlador.DispositivoControlando.ComponenteTeorico6.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }
}
