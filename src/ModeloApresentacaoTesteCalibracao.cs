/*
 * Runs a flow-meter calibration test for one product of a liquid spray controller and derives a
 * new pulses-per-litre value from samples the user collects by hand. On run start it subscribes to
 * the flow status event that matches the controller kind, picks that product's flow controller,
 * general valve and section valves, and reads the current pulses from the theoretical controller.
 * Starting the test sends the target flow and opens the valves. Status events then wait for a
 * reading held near the target for five seconds before they collect data and compute the real
 * dose. Each added sample updates NovoPulsos, and saving writes it first to the theoretical
 * controller and then to the real one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

public partial class ModeloApresentacaoTesteCalibracao : ModeloApresentacaoControladorLiquidoIdentidade
{
    /// <summary>
    /// Measures how long the flow reading has stayed within tolerance of LitrosTeorico.
    /// ProcessarLeituraFluxo resets it on every reading outside tolerance, and IniciarTeste resets
    /// it so that stable time from an earlier test does not count.
    /// </summary>
    private readonly Stopwatch tempoEstavelFluxometro = new ();

    /// <summary>
    /// Bus subscription made by RegistrarEvento on run start and ended in Dispose.
    /// </summary>
    private IDisposable? eventoFluxo;

    /// <summary>
    /// General valve of the selected product, device slot ComponenteTeorico2, 4 or 6. It receives
    /// the status after inverterValvulaGeral is applied, while the section valves receive it
    /// unchanged.
    /// </summary>
    private IdentidadeComponente identidadeValvulaGeral;

    /// <summary>
    /// Main flow controller of the selected product, device slot ComponenteTeorico1, 3 or 5. Flow
    /// commands are sent to it, and status events from any other component are ignored.
    /// </summary>
    private IdentidadeComponente identidadeControladorFluxoPrincipal;

    /// <summary>
    /// Only the cached controller that matches tipoControlador is set, on run start. The save
    /// methods edit its Configuracao and send it back.
    /// </summary>
    private ControladorFluxoTeorico? controladorPosicionalTeorico;

    private ControladorFluxoIncrementalTeorico? controladorIncrementalTeorico;

    /// <summary>
    /// Holds the LINQ Select built in ObterDadosCalibracao, so it is a deferred query that reads
    /// the section components again each time the valves are switched.
    /// </summary>
    private IEnumerable<IdentidadeComponente> identidadeValvulas = [];

    private IdentidadeTipoControladorPulverizacao tipoControlador;

    /// <summary>
    /// Running sum of accepted filtered readings, divided by contadorEventos to give LitrosMedio.
    /// </summary>
    private float litrosAcumulado;

    private int contadorEventos;

    private float velocidadeMs;

    private bool inverterValvulaGeral;

    /// <summary>
    /// Despite the name, the value 1, 2 or 3 selects the P1, P2 or P3 parameters and that product's
    /// component slots.
    /// </summary>
    private int qtdProdutos;

    /// <summary>
    /// Samples in litres that AdicionarColeta appends to; MediaLitrosColetados is their mean.
    /// </summary>
    public ObservableCollection<float> ColetasLitros { get; } = [];

    public ModeloApresentacaoTesteCalibracao(
        Solribex.Framework.Aplicacao.Messaging.Bus bus,
        MessageDialog messageDialog,
        SynchronizationContext synchronizatonContext,
        NavigationController navigationController) : base(
        bus,
        messageDialog,
        synchronizatonContext,
        navigationController) {
        // The view drives the test through these three commands. The popup commands below are not
        // created here; this class only executes them.
        this.ComandoIniciarTeste = new SynchronizedCommand(this.IniciarTeste);
        this.ComandoPararTeste = new SynchronizedCommand(this.PararTeste);
        this.ComandoAdicionarColeta = new SynchronizedCommand(this.AdicionarColeta);
    }

    public ICommand? ComandoIniciarTeste {
        get;
        set {
            if (object.Equals(field, value)) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public ICommand? ComandoPararTeste {
        get;
        set {
            if (object.Equals(field, value)) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public ICommand? ComandoAdicionarColeta {
        get;
        set {
            if (object.Equals(field, value)) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// Assigned from outside this class, which executes it with a null parameter. Through ?.,
    /// nothing happens while it is unset; ShowPopupNaoSalvou is the exception, because it is called
    /// directly.
    /// </summary>
    public ICommand? ShowPopupIniciarColeta {
        get;
        set {
            if (object.Equals(field, value)) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public ICommand? ShowPopupSalvar {
        get;
        set {
            if (object.Equals(field, value)) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public ICommand? ShowPopupNaoSalvou {
        get;
        set {
            if (object.Equals(field, value)) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public ICommand? ShowPopupValorDiferente {
        get;
        set {
            if (object.Equals(field, value)) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// Set to Estabilizando by IniciarTeste, to Coletando by the first accepted reading and to
    /// Finalizado by PararTeste.
    /// </summary>
    public EstadoCalibracao EstadoCalibracao {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public bool TesteIniciado {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public bool ColetaIniciada {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public int TempoTeste {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// These setters compare with ==, and NaN never equals itself, so assigning NaN to a float
    /// property raises PropertyChanged every time.
    /// </summary>
    public float DoseTeorica {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float DoseReal {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float ErroDaDose {
        get;
        private set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float LitrosTeorico {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float LitrosMedio {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float LitrosAtuais {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float LitrosTotalTeorico {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float QuantidadeBicos {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float VelocidadeSimulada {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float LarguraAplicacao {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float PulsosAtuais {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    public float NovoPulsos {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// Sample entered in millilitres. Its setter also notifies LitrosColetados, which is derived
    /// from it, so bindings to both refresh.
    /// </summary>
    public float MlColetado {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged(nameof(this.LitrosColetados));
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// Example: 650 mL gives 0.65 L.
    /// </summary>
    public float LitrosColetados => this.MlColetado / 1000f;

    public float MediaLitrosColetados {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// TaskComandoVoltar reads this flag. While it is true, a back request only shows
    /// ShowPopupNaoSalvou and clears the flag.
    /// </summary>
    public bool TesteCompletado {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    /// <summary>
    /// Lets TaskComandoSalvar pass even when the new pulses differ from the current ones by more
    /// than 25 percent.
    /// </summary>
    public bool SalvarComDiferenca {
        get;
        set {
            if (field == value) {
                return;
            }

            field = value;
            this.OnPropertyChanged();
        }
    }

    protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
    {
        await base.OnRunStarting(input).WithSync();

        Requires.NotNull(this.ModeloControlador, nameof(this.ModeloControlador));
        // The handler is registered before the data is loaded. Events that arrive meanwhile are
        // dropped because TesteIniciado is still false.
        this.RegistrarEvento(input);

        // Must run after the null check above, since every step of the load dereferences
        // ModeloControlador.
        await this.ObterDadosCalibracao(input).WithSync();
    }

    protected override Task OnRunFinishing()
    {
        // Only clears the flag so that later flow events are ignored. No stop command is sent to
        // the controller and the valves are not switched here.
        this.TesteIniciado = false;
        return Task.CompletedTask;
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        // Ends the flow status subscription so the bus stops calling this instance's handler.
        this.eventoFluxo?.Dispose();
    }

    protected override async Task<bool> TaskComandoSalvar()
    {
        // Percentage change from the current pulses. Example: current 600 and new 450 give |150 /
        // 600 × 100| = 25, which passes, because only values above 25 are refused. With
        // PulsosAtuais at zero and a positive new value the result is infinite, so the save is
        // refused unless SalvarComDiferenca is set.
        float diferenca = Math.Abs((this.PulsosAtuais - this.NovoPulsos) / this.PulsosAtuais * 100);

        // NaN is tested on its own because NaN <= 0 is false.
        if (this.NovoPulsos <= 0 || float.IsNaN(this.NovoPulsos))
        {
            await this.MessageDialog.ShowAsync($"O Valor de Pulsos Por Litros deu Negativo/Zero: {this.NovoPulsos}", "Erro", EventLevel.Error, MessageDialogResult.Ok).WithSync();
            return false;
        }

        // Refuses the save and shows ShowPopupValorDiferente. Setting SalvarComDiferenca lets a
        // later save pass this check.
        if (diferenca > 25 && !this.SalvarComDiferenca)
        {
            this.ShowPopupValorDiferente?.Execute(null);
            return false;
        }

        // Incremental controllers store the pulses as FlowmeterK and positional ones as
        // PulsosPorLitro, so each kind has its own save path.
        var salvoTask = this.tipoControlador switch
        {
            var t when UsaPulverizacaoIncremental(t) => this.SalvarPulsosIncremental(),
            var t when UsaPulverizacaoPosicional(t) => this.SalvarPulsosPosicional(),
            _ => throw new NotSupportedException("Tipo de controlador não suportado"),
        };

        bool salvo = await salvoTask.WithSync();

        if (salvo)
        {
            this.ShowPopupSalvar?.Execute(null);
        }

        // Runs whether or not the save worked. A failed save therefore still stops the test and
        // leaves the screen, unless TesteCompletado holds it on the not-saved popup.
        await this.TaskComandoVoltar().WithSync();
        return salvo;
    }

    protected override async Task TaskComandoVoltar()
    {
        // With TesteCompletado set, the first back request only shows the popup and clears the
        // flag. A second request then stops the test and navigates back.
        if (this.TesteCompletado)
        {
            this.ShowPopupNaoSalvou.Execute(null);
            this.TesteCompletado = false;
            return;
        }

        // Stops the flow controller and closes the valves before the base navigation. PararTeste
        // returns at once when no test is running.
        await this.PararTeste().WithSync();
        await base.TaskComandoVoltar().WithSync();
    }

    private void RegistrarEvento(IdentidadeTipoControladorPulverizacao tipoControlador)
    {
        // Only the status event that matches the controller kind is handled. Both handlers feed
        // the same ProcessarLeituraFluxo, and any other kind throws before a subscription is made.
        this.eventoFluxo = tipoControlador switch
        {
            var _ when UsaPulverizacaoIncremental(tipoControlador) => this.Bus.RegisterEventHandler<StatusControladorFluxoIncrementalAlterado>(this.EventoStatusControladorFluxoIncrementalAlterado),
            var _ when UsaPulverizacaoPosicional(tipoControlador) => this.Bus.RegisterEventHandler<StatusControladorFluxoAlterado>(this.EventoStatusControladorFluxoPosicionalAlterado),
            _ => throw new ArgumentException($"Identidade de tipo de controlador Pulverizacao desconhecida: {tipoControlador}"),
        };
    }

    private async Task ObterDadosCalibracao(IdentidadeTipoControladorPulverizacao input)
    {
        this.tipoControlador = input;
        // Example: DoisPosicional gives 2, so the P2 parameters, device slots 3 and 4 and section
        // slot 2 or 3 are used.
        this.qtdProdutos = ObterQuantidadeProdutos(this.tipoControlador);
        (float? doseTeorica, float? quantidadeBicos, bool? inverterValvula) = this.qtdProdutos switch
        {
            1 => (this.ModeloControlador!.Sensores.DoseTeoricaP1, this.ModeloControlador.Parametros.QuantidadeDeBicosP1, this.ModeloControlador.Parametros.InverterValvulaP1),
            2 => (this.ModeloControlador!.Sensores.DoseTeoricaP2, this.ModeloControlador.Parametros.QuantidadeDeBicosP2, this.ModeloControlador.Parametros.InverterValvulaP2),
            3 => (this.ModeloControlador!.Sensores.DoseTeoricaP3, this.ModeloControlador.Parametros.QuantidadeDeBicosP3, this.ModeloControlador.Parametros.InverterValvulaP3),
            _ => throw new NotSupportedException("Índice deve ser entre 1 e 3."),
        };
        // Speed is fixed at 10 km/h. Dose falls back to 25 and nozzle count to the number of
        // sections when the product's value is null.
        this.VelocidadeSimulada = 10;
        this.DoseTeorica = doseTeorica ?? 25;
        this.QuantidadeBicos = quantidadeBicos ?? this.ModeloControlador.DispositivoControlando.Secoes.Count;
        this.inverterValvulaGeral = inverterValvula ?? false;
        this.LarguraAplicacao = (float)this.ModeloControlador.Largura.Value;

        this.identidadeControladorFluxoPrincipal = ObterControladorFluxoPrincipal(
            this.ModeloControlador.DispositivoControlando,
            this.qtdProdutos);
        this.identidadeValvulaGeral = ObterControladorValvulaGeral(
            this.ModeloControlador.DispositivoControlando,
            this.qtdProdutos);

        var secoes = this.ModeloControlador!.DispositivoControlando!.SecoesComponente;
        // Only the first section decides whether every section is switched as an H-bridge or a
        // transistor output, so at least one section is needed. When that section has both kinds,
        // H-bridge is chosen.
        IEnumerable<IdentidadeComponente> valvulas = UsaPonteH(secoes[0])
            ? ObterTodasValvulasPonteH(secoes, this.qtdProdutos)
            : UsaTransistor(secoes[0])
                ? ObterTodasValvulasTransistor(secoes, this.qtdProdutos)
                : throw new NotSupportedException("Configuração de seções não suportada. Verifique se as seções estão configuradas corretamente.");
        this.identidadeValvulas = valvulas;

        // Runs last because it needs qtdProdutos. It fills PulsosAtuais and caches the theoretical
        // controller that the save will change.
        var obterDadosEspecificos = input switch {
            var x when UsaPulverizacaoIncremental(input) => this.ObterDadosControladorIncrementalEspecifico(),
            var x when UsaPulverizacaoPosicional(input) => this.ObterDadosControladorPosicionalEspecifico(),
            _ => throw new NotSupportedException("Tipo de controlador não suportado")
        };
        await obterDadosEspecificos.WithSync();
    }

    private async Task IniciarTeste()
    {
        // Repeated starts are ignored while a test runs.
        if (this.TesteIniciado)
        {
            return;
        }
        
        this.TesteIniciado = true;
        this.EstadoCalibracao = EstadoCalibracao.Estabilizando;
        // Clears stable time left over from a previous test, so stabilisation starts fresh.
        this.tempoEstavelFluxometro.Reset();

        float doseTeorica = this.DoseTeorica;
        // Converts km/h to m/s. Example: 10 / 3.6 ≈ 2.78.
        float velocidadeMs = this.VelocidadeSimulada / 3.6f;
        float larguraAplicacao = this.LarguraAplicacao;
        // Divides by 10,000, the number of square metres in a hectare.
        float doseHa = doseTeorica / 10_000;

        // The total flow in L/min. Worked example: dose 25 gives doseHa 0.0025. At 2.78 m/s
        // and width 12, 0.0025 × 2.78 × 60 × 12 ≈ 5 L/min. The stability test compares the flow
        // reading against this value.
        this.LitrosTeorico = doseHa * velocidadeMs * 60 * larguraAplicacao;
        // Resets the running sum; contadorEventos is reset only in PararTeste.
        this.litrosAcumulado = 0;

        var sucessoControlador = this.tipoControlador switch
        {
            var t when UsaPulverizacaoIncremental(t) => await this.EnviarComandoControladorFluxoIncremental(parar: false),
            var t when UsaPulverizacaoPosicional(t) => await this.EnviarComandoControladorFluxoPosicional(parar: false),
            _ => throw new NotSupportedException("Tipo de controlador não suportado"),
        };
        
        // On refusal, the valves stay as they were, TesteIniciado stays true and the state stays
        // Estabilizando, so PararTeste is what resets them.
        if (!sucessoControlador)
        {
            await this.MessageDialog.ShowAsync($"Erro iniciar teste Controlador Fluxo {this.identidadeControladorFluxoPrincipal}\nlitros: {this.LitrosTeorico}", "Erro", EventLevel.Error, MessageDialogResult.Ok).WithSync();
            return;
        }

        // Valves are opened only after the flow controller has accepted the target.
        await this.AlterarStatusValvulas(true).WithSync();
    }

    /// <summary>
    /// Records the entered sample in litres and recomputes the new pulses per litre from the mean
    /// of all samples, as the base screen does in millilitres. A sample that is not positive is
    /// not recorded.
    /// </summary>
    private void AdicionarColeta()
    {
        // Zero and negative samples are ignored and leave the list and NovoPulsos unchanged.
        if (this.LitrosColetados <= 0)
        {
            return;
        }

        this.ColetasLitros.Add(this.LitrosColetados);
        this.MediaLitrosColetados = this.ColetasLitros.Average();

        // NovoPulsos = LitrosTeorico × PulsosAtuais ÷ (mean sample × QuantidadeBicos). Example:
        // target 5, current pulses 600, mean 0.6 L and 10 nozzles give 3000 ÷ 6 = 500.
        var divisor = this.LitrosTeorico * this.PulsosAtuais;
        var quociente = this.MediaLitrosColetados * this.QuantidadeBicos;

        // When either side is zero, NovoPulsos keeps its previous value, which TaskComandoSalvar
        // validates before saving.
        if (divisor != 0 && quociente != 0)
        {
            this.NovoPulsos = divisor / quociente;
        }
    }

    private async Task<bool> EnviarComandoControladorFluxoIncremental(bool parar = false)
    {
        // The stop command carries no target; the start command carries LitrosTeorico. Any reply
        // other than Ok counts as a failure.
        var comando = parar switch
        {
            true => new ComandoControladorFluxoIncremental(),
            false => new ComandoControladorFluxoIncremental(this.LitrosTeorico)
        };

        var avisos = await this.Bus.Send(
            new AlterarComandoControladorFluxoIncremental(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                this.identidadeControladorFluxoPrincipal,
                comando)).WithSync();
        
        return avisos == AvisosControladorFluxoIncremental.Ok;
    }
    
    private async Task<bool> EnviarComandoControladorFluxoPosicional(bool parar = false)
    {
        // Same protocol as the incremental variant, using the positional command and warning
        // types.
        var comando = parar switch
        {
            true => new ComandoControladorFluxo(),
            false => new ComandoControladorFluxo(this.LitrosTeorico)
        };

        var avisos = await this.Bus.Send(
            new AlterarComandoControladorFluxo(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                this.identidadeControladorFluxoPrincipal,
                comando)).WithSync();

        return avisos == AvisosControladorFluxo.Ok;
    }

    private async Task PararTeste()
    {
        if (!this.TesteIniciado)
        {
            return;
        }

        // Set before the stop command is sent, and it stays Finalizado even when the command is
        // refused.
        this.EstadoCalibracao = EstadoCalibracao.Finalizado;

        this.contadorEventos = 0;
        this.litrosAcumulado = 0;
        // Cleared before awaiting the command, so flow events that arrive during the stop are
        // ignored.
        this.TesteIniciado = false;
        
        var comandoExecutado = this.tipoControlador switch {
            var t when UsaPulverizacaoIncremental(this.tipoControlador) => await this.EnviarComandoControladorFluxoIncremental(parar: true),
            var t when UsaPulverizacaoPosicional (this.tipoControlador) => await this.EnviarComandoControladorFluxoPosicional(parar: true),
            _ => throw new NotSupportedException("Tipo de controlador não suportado"),
        };

        // If the stop command is refused, the valves are left as they are, ColetaIniciada keeps
        // its value and the test counts as running again, so stopping can be retried.
        if (!comandoExecutado)
        {
            this.TesteIniciado = true;
            await this.MessageDialog.ShowAsync(
                $"Erro parar teste Controlador Fluxo \nID: {this.identidadeControladorFluxoPrincipal}\nlitros: {this.LitrosTeorico}",
                "Erro",
                EventLevel.Error,
                MessageDialogResult.Ok).WithSync();
            return;
        }

        // Desligar válvulas
        await this.AlterarStatusValvulas(false).WithSync();
        // Cleared only after the valves are closed, so the next test must stabilise again before
        // it collects.
        this.ColetaIniciada = false;
    }
    
    private Task AlterarStatusValvulas(bool status)
    {
        var secao = this.ModeloControlador!.DispositivoControlando!.SecoesComponente;
        // H-bridge is tested first, as in ObterDadosCalibracao, so the outputs switched here match
        // the kind stored in identidadeValvulas.
        return (UsaPonteH(secao[0]), UsaTransistor(secao[0])) switch
        {
            (true, _) => this.AlterarStatusValvulasPonteH(status),
            (_, true) => this.AlterarStatusValvulasTransistor(status),
            _ => throw new NotSupportedException("Configuração de seções não suportada. Verifique se as seções estão configuradas corretamente.")
        };
    }
    
    private async Task AlterarStatusValvulasPonteH(bool status)
    {
        // Only the general valve is inverted. With inverterValvulaGeral set, opening sends false
        // to it and true to the section valves.
        bool statusInvertido = this.inverterValvulaGeral ? !status : status;
        var comandoValvulaGeral = ModeloApresentacaoTesteCalibracao.CriarComandoSaidaPonteH(statusInvertido);
        var comandoValvulasSecao = ModeloApresentacaoTesteCalibracao.CriarComandoSaidaPonteH(status);
        
        // Commands are awaited one at a time: the general valve first, then each section valve in
        // order.
        await this.EnviarComandoSaidaPonteH(this.identidadeValvulaGeral, comandoValvulaGeral).WithSync();
        
        foreach (var valvula in this.identidadeValvulas)
        {
            await this.EnviarComandoSaidaPonteH(valvula, comandoValvulasSecao).WithSync();
        }
    }

    private async Task AlterarStatusValvulasTransistor(bool status)
    {
        bool statusInvertido = this.inverterValvulaGeral ? !status : status;
        var comandoValvulaGeral = ModeloApresentacaoTesteCalibracao.CriarComandoSaidaTransistor(statusInvertido);
        var comandoValvulasSecao = ModeloApresentacaoTesteCalibracao.CriarComandoSaidaTransistor(status);

        // Same order and inversion as the H-bridge path, using transistor output commands.
        await this.EnviarComandoSaidaTransistor(this.identidadeValvulaGeral, comandoValvulaGeral).WithSync();
        
        foreach (var valvula in this.identidadeValvulas)
        {
            await this.EnviarComandoSaidaTransistor(valvula, comandoValvulasSecao).WithSync();
        }
    }

    private Task EventoStatusControladorFluxoIncrementalAlterado(StatusControladorFluxoIncrementalAlterado notification, CancellationToken cancellationToken)
    {
        // Ignores status from other components and status received while no test is running.
        if (!this.TesteIniciado || this.identidadeControladorFluxoPrincipal != notification.IdentidadeComponente)
        {
            return Task.CompletedTask;
        }

        var status = notification.StatusControladorFluxoIncremental;
        // Passes the filtered flow for stability and averaging, and the raw flow for the dose
        // calculation.
        return this.ProcessarLeituraFluxo(status.LitrosPorMinutoFiltrado, status.LitrosPorMinuto);
    }

    private Task EventoStatusControladorFluxoPosicionalAlterado(StatusControladorFluxoAlterado notification, CancellationToken cancellationToken)
    {
        if (!this.TesteIniciado || this.identidadeControladorFluxoPrincipal != notification.IdentidadeComponente)
        {
            return Task.CompletedTask;
        }

        var status = notification.StatusControladorFluxo;
        // The positional status supplies a single flow value, which is used for both the filtered
        // and the raw reading.
        return this.ProcessarLeituraFluxo(status.LitrosPorMinuto, status.LitrosPorMinuto);
    }

    private Task ProcessarLeituraFluxo(float litrosPorMinutoFiltrado, float litrosPorMinuto)
    {
        // Before collection starts, a reading off by 0.3 L/min or more restarts the five-second
        // wait by resetting the stopwatch.
        if (!this.ColetaIniciada && !FluxometroEstaEstabilizado(litrosPorMinutoFiltrado, this.LitrosTeorico))
        {
            this.tempoEstavelFluxometro.Reset();
            return Task.CompletedTask;
        }

        // The first stable reading starts the stopwatch, and readings pass only after it shows
        // five seconds. Once ColetaIniciada is true, both checks are skipped, so later unstable
        // readings are collected too.
        if (!this.ColetaIniciada && !this.FluxometroEstabilizouPorTempoSuficiente())
        {
            return Task.CompletedTask;
        }

        // Updates are posted to the SynchronizationContext so bound properties change on its
        // thread. ColetaIniciada is set inside the callback, so readings that arrive before the
        // callback runs still go through the checks above.
        this.SynchronizationContext.Post(
            callback: _ =>
            {
                this.ColetaIniciada = true;
                this.EstadoCalibracao = EstadoCalibracao.Coletando;
                this.contadorEventos++;
                this.litrosAcumulado += litrosPorMinutoFiltrado;

                this.LitrosAtuais = litrosPorMinutoFiltrado;
                // Mean of the accepted filtered readings counted by contadorEventos.
                this.LitrosMedio = this.litrosAcumulado / this.contadorEventos;

                // A filtered reading below 0.01 L/min sets DoseReal to 0 instead of computing it
                // from the raw reading.
                if (this.LitrosAtuais < 0.01f)
                {
                    this.DoseReal = 0;
                }
                else
                {
                    // Example: 5 L/min at 10 km/h over a 12 m width gives 60 × 5 × 10 ÷ 120 = 25,
                    // which matches a theoretical dose of 25.
                    this.DoseReal = (60f * litrosPorMinuto * 10f) / (this.VelocidadeSimulada * this.LarguraAplicacao);
                }
                // Percentage below target. Example: dose 25 and real dose 20 give 20, and a real
                // dose above target gives a negative value. A DoseTeorica of zero gives an
                // infinite or NaN result.
                this.ErroDaDose = ((this.DoseTeorica - this.DoseReal) / this.DoseTeorica) * 100;
            },
            state: null);

        return Task.CompletedTask;
    }

    private async Task ObterDadosControladorIncrementalEspecifico()
    {
        // Uses the Identidade from the same device slot as the main flow controller; this is the
        // theoretical identity used for reading and saving.
        var identidadeControladorTeoricoFluxoPrincipal = ObterControladorTeoricoFluxoPrincipal(
            this.ModeloControlador!.DispositivoControlando!,
            this.qtdProdutos);

        var controlador = await this.Bus.Send(
            new ObterControladorFluxoIncrementalTeorico(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                identidadeControladorTeoricoFluxoPrincipal)).WithSync();

        this.controladorIncrementalTeorico = controlador.GetValue();
        // For incremental controllers the current pulse value is FlowmeterK.
        this.PulsosAtuais = this.controladorIncrementalTeorico.Configuracao.FlowmeterK;
    }

    private async Task ObterDadosControladorPosicionalEspecifico()
    {
        var identidadeControladorTeoricoFluxoPrincipal = ObterControladorTeoricoFluxoPrincipal(
            this.ModeloControlador!.DispositivoControlando!,
            this.qtdProdutos);

        var controlador = await this.Bus.Send(
            new ObterControladorFluxoTeorico(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                identidadeControladorTeoricoFluxoPrincipal)).WithSync();

        this.controladorPosicionalTeorico = controlador.GetValue();
        // For positional controllers the current pulse value is PulsosPorLitro.
        this.PulsosAtuais = this.controladorPosicionalTeorico.Configuracao.PulsosPorLitro;
    }

    private async Task<bool> SalvarPulsosIncremental()
    {
        var identidadeControladorTeoricoFluxoPrincipal = ObterControladorTeoricoFluxoPrincipal(
            this.ModeloControlador!.DispositivoControlando!,
            this.qtdProdutos);

        // The cached configuration is changed before it is sent, so it holds the new value even if
        // the send is refused.
        this.controladorIncrementalTeorico!.Configuracao.FlowmeterK = this.NovoPulsos;

        var configurarControladorFluxoTeorico = await this.Bus.Send(
            new ConfigurarControladorFluxoIncrementalTeorico(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                identidadeControladorTeoricoFluxoPrincipal,
                this.controladorIncrementalTeorico.Configuracao,
                null)).WithSync();

        // On refusal, the method returns before the real controller is touched.
        if (configurarControladorFluxoTeorico != AvisosControladorFluxoIncrementalTeorico.Ok)
        {
            return await this.FalharAoSalvar($"Falha ao salvar teorico: {configurarControladorFluxoTeorico}").WithSync();
        }

        // Tentar obter o controlador real para configurar também
        var controladorIncrementalRealResult = await this.Bus.Send(
            new ObterControladorFluxoIncremental(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                this.identidadeControladorFluxoPrincipal,
                true,
                true)).WithSync();

        // If the real controller cannot be read, it keeps its old pulses, so the save is reported
        // as failed.
        if (controladorIncrementalRealResult.TryGetValue(out var controladorIncrementalReal, out var avisosLeitura))
        {
            // The real controller's own configuration is edited rather than the theoretical one,
            // so its other settings are sent back as they were read.
            controladorIncrementalReal.Configuracao.FlowmeterK = this.NovoPulsos;

            var configurarControladorFluxo = await this.Bus.Send(
                new ConfigurarControladorFluxoIncremental(
                    this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                    this.identidadeControladorFluxoPrincipal,
                    controladorIncrementalReal.Configuracao)).WithSync();

            if (configurarControladorFluxo != AvisosControladorFluxoIncremental.Ok)
            {
                // By this point the theoretical controller already holds the new pulses, and
                // nothing here restores them.
                return await this.FalharAoSalvar($"Falha ao salvar: {configurarControladorFluxo}").WithSync();
            }
        }
        else
        {
            return await this.FalharAoSalvar($"Falha ao salvar: {avisosLeitura}").WithSync();
        }

        return true;
    }

    private async Task<bool> SalvarPulsosPosicional()
    {
        var identidadeControladorTeoricoFluxoPrincipal = ObterControladorTeoricoFluxoPrincipal(
            this.ModeloControlador!.DispositivoControlando!,
            this.qtdProdutos);

        // Same order as SalvarPulsosIncremental: theoretical first, then the real controller, with
        // the cached configuration changed before sending.
        this.controladorPosicionalTeorico!.Configuracao.PulsosPorLitro = this.NovoPulsos;

        var configurarControladorFluxoTeorico = await this.Bus.Send(
            new ConfigurarControladorFluxoTeorico(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                identidadeControladorTeoricoFluxoPrincipal,
                this.controladorPosicionalTeorico.Configuracao,
                null)).WithSync();

        if (configurarControladorFluxoTeorico != AvisosControladorFluxoTeorico.Ok)
        {
            return await this.FalharAoSalvar($"Falha ao salvar teorico: {configurarControladorFluxoTeorico}").WithSync();
        }

        // Tentar obter o controlador real para configurar também
        var controladorPosicionalRealResult = await this.Bus.Send(
            new ObterControladorFluxo(
                this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                this.identidadeControladorFluxoPrincipal,
                true,
                true)).WithSync();

        // If the real controller cannot be read, it keeps its old pulses, so the save is reported
        // as failed.
        if (controladorPosicionalRealResult.TryGetValue(out var controladorPosicionalReal, out var avisosLeitura))
        {
            // Only PulsosPorLitro changes; every other setting of the real controller is sent back
            // as it was read.
            controladorPosicionalReal.Configuracao.PulsosPorLitro = this.NovoPulsos;

            var configurarControladorFluxo = await this.Bus.Send(
                new ConfigurarControladorFluxo(
                    this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                    this.identidadeControladorFluxoPrincipal,
                    controladorPosicionalReal.Configuracao)).WithSync();

            if (configurarControladorFluxo != AvisosControladorFluxo.Ok)
            {
                return await this.FalharAoSalvar($"Falha ao salvar: {configurarControladorFluxo}").WithSync();
            }
        }
        else
        {
            return await this.FalharAoSalvar($"Falha ao salvar: {avisosLeitura}").WithSync();
        }

        return true;
    }

    /// <summary>
    /// Shows why a save failed and returns false, so a save method can end with it.
    /// </summary>
    private async Task<bool> FalharAoSalvar(string mensagem)
    {
        await this.MessageDialog.ShowAsync(mensagem, "Falha", EventLevel.Error, MessageDialogResult.Ok).WithSync();
        return false;
    }

    private bool FluxometroEstabilizouPorTempoSuficiente()
    {
        // Starts timing on the first stable reading, and later calls keep the running time.
        // Because ProcessarLeituraFluxo resets the stopwatch on unstable readings, it measures
        // uninterrupted stability only.
        if (!this.tempoEstavelFluxometro.IsRunning)
        {
            this.tempoEstavelFluxometro.Restart();
        }

        // Example: stable readings at 0 s and 3 s return false, and one at 5.2 s returns true.
        return this.tempoEstavelFluxometro.Elapsed >= TimeSpan.FromSeconds(5);
    }

    private static int ObterQuantidadeProdutos(IdentidadeTipoControladorPulverizacao input)
    {
        // Any value outside the six listed kinds throws, which also ends OnRunStarting.
        return input switch
        {
            IdentidadeTipoControladorPulverizacao.UmPosicional or IdentidadeTipoControladorPulverizacao.UmControladorFluxoIncremental => 1,
            IdentidadeTipoControladorPulverizacao.DoisPosicional or IdentidadeTipoControladorPulverizacao.DoisControladorFluxoIncremental => 2,
            IdentidadeTipoControladorPulverizacao.TresPosicional or IdentidadeTipoControladorPulverizacao.TresControladorFluxoIncremental => 3,
            _ => throw new ArgumentException($"Identidade de tipo de controlador Pulverizacao desconhecida: {input}"),
        };
    }

    private static bool UsaPulverizacaoPosicional(IdentidadeTipoControladorPulverizacao tipoControlador)
    {
        return tipoControlador is IdentidadeTipoControladorPulverizacao.UmPosicional or
            IdentidadeTipoControladorPulverizacao.DoisPosicional or
            IdentidadeTipoControladorPulverizacao.TresPosicional;
    }

    private static bool UsaPulverizacaoIncremental(IdentidadeTipoControladorPulverizacao tipoControlador)
    {
        return tipoControlador is IdentidadeTipoControladorPulverizacao.UmControladorFluxoIncremental or
            IdentidadeTipoControladorPulverizacao.DoisControladorFluxoIncremental or
            IdentidadeTipoControladorPulverizacao.TresControladorFluxoIncremental;
    }

    /// <summary>
    /// For product p, H-bridge section valves are slot 2p−2 and transistor ones are slot 2p−1.
    /// Example: product 2 uses ComponenteTeorico2 or ComponenteTeorico3 of each section.
    /// </summary>
    private static IEnumerable<IdentidadeComponente> ObterTodasValvulasPonteH(IEnumerable<DispositivoControlandoComponenteSecao> secoes, int produto)
    {
        return produto switch
        {
            1 => secoes.Select(s => s.ComponenteTeorico0.IdentidadeComponente),
            2 => secoes.Select(s => s.ComponenteTeorico2.IdentidadeComponente),
            3 => secoes.Select(s => s.ComponenteTeorico4.IdentidadeComponente),
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    private static IEnumerable<IdentidadeComponente> ObterTodasValvulasTransistor(IEnumerable<DispositivoControlandoComponenteSecao> secoes, int produto)
    {
        return produto switch
        {
            1 => secoes.Select(s => s.ComponenteTeorico1.IdentidadeComponente),
            2 => secoes.Select(s => s.ComponenteTeorico3.IdentidadeComponente),
            3 => secoes.Select(s => s.ComponenteTeorico5.IdentidadeComponente),
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// For product p, the main flow controller is device slot 2p−1 and the general valve is slot
    /// 2p. Example: product 1 uses slots 1 and 2.
    /// </summary>
    private static IdentidadeComponente ObterControladorFluxoPrincipal(DispositivoControlandoComponente dispositivoControlando, int produto)
    {
        return produto switch
        {
            1 => dispositivoControlando.ComponenteTeorico1.IdentidadeComponente,
            2 => dispositivoControlando.ComponenteTeorico3.IdentidadeComponente,
            3 => dispositivoControlando.ComponenteTeorico5.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// Same slot as ObterControladorFluxoPrincipal, but it returns that slot's Identidade, which
    /// the theoretical controller messages use.
    /// </summary>
    private static IdentidadeComponenteTeorico ObterControladorTeoricoFluxoPrincipal(DispositivoControlandoComponente dispositivoControlando, int produto)
    {
        return produto switch
        {
            1 => dispositivoControlando.ComponenteTeorico1.Identidade,
            2 => dispositivoControlando.ComponenteTeorico3.Identidade,
            3 => dispositivoControlando.ComponenteTeorico5.Identidade,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    private static IdentidadeComponente ObterControladorValvulaGeral(DispositivoControlandoComponente dispositivoControlando, int produto)
    {
        return produto switch
        {
            1 => dispositivoControlando.ComponenteTeorico2.IdentidadeComponente,
            2 => dispositivoControlando.ComponenteTeorico4.IdentidadeComponente,
            3 => dispositivoControlando.ComponenteTeorico6.IdentidadeComponente,
            _ => throw new ArgumentOutOfRangeException(nameof(produto), "Índice deve ser entre 1 e 3.")
        };
    }

    /// <summary>
    /// A section counts as H-bridge when any even slot (0, 2 or 4) holds a component identity,
    /// whichever product is selected.
    /// </summary>
    private static bool UsaPonteH(DispositivoControlandoComponenteSecao secao) => secao.ComponenteTeorico0.IdentidadeComponente != null ||
           secao.ComponenteTeorico2.IdentidadeComponente != null ||
           secao.ComponenteTeorico4.IdentidadeComponente != null;

    /// <summary>
    /// A section counts as transistor when any odd slot (1, 3 or 5) holds a component identity.
    /// </summary>
    private static bool UsaTransistor(DispositivoControlandoComponenteSecao secao) => secao.ComponenteTeorico1.IdentidadeComponente != null ||
               secao.ComponenteTeorico3.IdentidadeComponente != null ||
               secao.ComponenteTeorico5.IdentidadeComponente != null;

    private static bool FluxometroEstaEstabilizado(float litrosPorMinuto, float litrosTeorico)
    {
        // Strict tolerance. Example: a target of 5 accepts 4.75 but not 5.3.
        return Math.Abs(litrosPorMinuto - litrosTeorico) < 0.3f;
    }

    /// <summary>
    /// On and off both pass 100 as the first argument and swap the two flags.
    /// </summary>
    internal static ComandoSaidaPonteH CriarComandoSaidaPonteH(bool s) => s ? new ComandoSaidaPonteH(100f, true, false) : new ComandoSaidaPonteH(100f, false, true);
    /// <summary>
    /// Addresses the device of the current ModeloControlador and returns the bus reply to the
    /// caller.
    /// </summary>
    private Task<AvisosSaidaPonteH> EnviarComandoSaidaPonteH(IdentidadeComponente identidade, ComandoSaidaPonteH comando) => this.Bus.Send(new AlterarComandoSaidaPonteH(this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo, identidade, comando));
    /// <summary>
    /// The transistor output is 100 when on and 0 when off.
    /// </summary>
    internal static ComandoSaidaTransistor CriarComandoSaidaTransistor(bool s) => new ComandoSaidaTransistor(s ? 100 : 0);
    private Task<AvisosSaidaTransistor> EnviarComandoSaidaTransistor(IdentidadeComponente identidade, ComandoSaidaTransistor comando) => this.Bus.Send(new AlterarComandoSaidaTransistor(this.ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo, identidade, comando));
}
