// Stand-in for the host framework's controller engine (Solribex.Maquina.Cadastro): it loads a controller's state
// from the registry, and while the host has it started it takes each GPS fix and the flow readings, fills the
// editable status and sensors, runs the controller's cycle and then makes the editable status the current one.
using System.Collections.ObjectModel;
using System.ComponentModel;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Indicadores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Embarcado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Area;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;
using CadastroMaquina = Solribex.Maquina.Cadastro;

namespace Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;

public sealed record ConfiguracaoControlador(Minute TempoSessao, Second Intervalo, bool Continuo, Percent Sobreposicao, Metre Distancia,
    Millisecond Atraso, KilometrePerHour VelocidadeMinima, bool Sensores, bool Indicadores, bool Alarmes, bool Mapa, bool Linha, int Casas);

public sealed record StatusSensorPosicao(SolribexEpochDateTime DataHora, Posicao Posicao, KilometrePerHour Velocidade, QualidadeGps Qualidade);

/// <summary>The controller's state at one position: spraying or not, stopped or moving, its sections and the fix.</summary>
public sealed class StatusControlador
{
    public bool Status { get; set; }

    public bool Parado { get; set; }

    public CoarseSolribexEpochDateTime DataHora { get; set; }

    public StatusSensorPosicao SensorPosicao { get; set; } = new(default, default, default, QualidadeGps.Invalida);

    /// <summary>The area sprayed in the step that ended at this position.</summary>
    public SquareMetre Area { get; set; }

    public required ReadOnlyObservableCollection<StatusSecaoControlador> Secoes { get; init; }

    public StatusControlador Copiar() => new()
    {
        Status = Status, Parado = Parado, DataHora = DataHora, SensorPosicao = SensorPosicao, Area = Area,
        Secoes = new(new ObservableCollection<StatusSecaoControlador>(Secoes.Select(s => new StatusSecaoControlador(s.Numero, s.Status, false, null, null, null, null, null, null, null, null))))
    };
}

public abstract class ModeloControladorGenerico<TMetasSensor, TMetasAlarme, TMetasIndicador, TMediaSensor, TMediaAlarme, TMediaIndicador, TParametro, TIndicadores, TSensores>
    : INotifyPropertyChanged, IDisposable
    where TMetasSensor : class, new()
    where TMediaSensor : class, new()
    where TParametro : class, new()
    where TIndicadores : class, new()
    where TSensores : class, new()
{
    private readonly SemaphoreSlim ciclo = new(1, 1);
    private readonly float[] litrosPorMinuto = new float[3];
    private DisposableContainer? registros;
    private long passo, passoContabilizado;
    private bool configurado;

    protected ModeloControladorGenerico(Bus bus, SynchronizationContext? synchronizationContext)
    {
        Bus = bus;
        SynchronizationContext = synchronizationContext;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public Bus Bus { get; }

    public SynchronizationContext? SynchronizationContext { get; }

    public IdentidadeTipoControlador IdentidadeTipoControlador { get; protected set; } = new(0);

    public ConfiguracaoControlador Configuracao { get; protected set; } = null!;

    public SessaoDoDispositivo SessaoDoDispositivo { get; private set; } = new();

    /// <summary>Who asks the boards: this device.</summary>
    public IdentidadeDispositivo Solicitante => SessaoDoDispositivo.Identidade.IdentidadeDispositivo;

    public DispositivoControlando DispositivoControlando { get; private set; } = null!;

    public DispositivoAplicando DispositivoAplicando { get; private set; } = null!;

    public SessaoDeTrabalho SessaoDeTrabalho { get; private set; } = null!;

    public TParametro Parametros { get; private set; } = new();

    public TParametro ParametrosEditaveis { get; private set; } = new();

    /// <summary>Whether each section is enabled.</summary>
    public List<bool> ParametrosSecaoEditavel { get; } = [];

    public TMetasSensor MetasSensor { get; private set; } = new();

    public TSensores Sensores { get; private set; } = new();

    public TMediaSensor SensoresEditavel { get; } = new();

    public List<TSensores> SensoresSecao { get; private set; } = [];

    public List<TSensores> SensoresSecaoEditavel { get; } = [];

    public LinhaSensores SensoresEditavelLinha { get; } = new();

    public TIndicadores Indicadores { get; } = new();

    public StatusControlador StatusControlador { get; private set; } = NovoStatus(0);

    public StatusControlador StatusControladorEditavel { get; private set; } = NovoStatus(0);

    public Metre Largura => new(DispositivoControlando?.Secoes.Sum(s => s.Largura.Value) ?? 0);

    /// <summary>The width of the sections that are on.</summary>
    public Metre LarguraSecoess => new(DispositivoControlando?.Secoes.Where((_, i) => StatusControladorEditavel.Secoes[i].Status).Sum(s => s.Largura.Value) ?? 0);

    /// <summary>Share of the worked time with the dose within its target, in percent.</summary>
    public float PorcentagemQualidade { get; private set; }

    public Second TempoTrabalhadoMetaOk { get; private set; }

    public bool Configurado
    {
        get => configurado;
        protected set
        {
            if (configurado == value) return;
            configurado = value;
            NotificarPropriedadeAlterada(nameof(Configurado));
            if (Iniciado) ConfiguracaoEletronicaControladorAlterada().Forget();
        }
    }

    /// <summary>Set by the registry: the controller runs without its outputs.</summary>
    public bool Mock { get; private set; }

    public bool Pausado { get; set; }

    public bool Iniciado { get; private set; }

    public IdentidadeLayer? LayerContinua { get; private set; }

    public IdentidadeLayer? LayerContinuaResumida { get; private set; }

    public abstract Task<bool> ChecarConfiguracao(CancellationToken cancellationToken);

    public abstract Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken);

    /// <summary>Loads the controller's state from the registry: one entry per section in every per-section list.</summary>
    public async Task LerConfiguracao(SessaoDoDispositivo sessaoDoDispositivo)
    {
        SessaoDoDispositivo = sessaoDoDispositivo;
        var cadastro = await Bus.Send(new CadastroMaquina.ObterConfiguracaoCadastrada(Solicitante)).ConfigureAwait(false);
        DispositivoControlando = cadastro.DispositivoControlando;
        DispositivoAplicando = cadastro.DispositivoAplicando;
        SessaoDeTrabalho = cadastro.SessaoDeTrabalho;
        Parametros = (TParametro)(object)cadastro.Parametros.Copiar();
        ParametrosEditaveis = (TParametro)(object)cadastro.Parametros.Copiar();
        MetasSensor = (TMetasSensor)(object)cadastro.MetasSensor;
        Mock = cadastro.Mock;
        if (Indicadores is IndicadoresPulverizacao indicadores)
            (indicadores.NivelTanqueP1, indicadores.NivelTanqueP2, indicadores.NivelTanqueP3) = (cadastro.NiveisTanque[0], cadastro.NiveisTanque[1], cadastro.NiveisTanque[2]);

        // The theoretical doses start at the stored dose targets' means, counted as no sample.
        var metas = cadastro.MetasSensor;
        float[] doses = [metas.DoseTeoricaP1?.Media ?? 0, metas.DoseTeoricaP2?.Media ?? 0, metas.DoseTeoricaP3?.Media ?? 0];
        if (SensoresEditavel is MediaSensorPulverizacao media)
        {
            media.Reiniciar();
            media.DoseTeoricaP1.Atualizar(doses[0], true);
            media.DoseTeoricaP2.Atualizar(doses[1], true);
            media.DoseTeoricaP3.Atualizar(doses[2], true);
            media.Reiniciar();
        }

        var secoes = DispositivoControlando.Secoes.Count;
        ParametrosSecaoEditavel.Clear();
        ParametrosSecaoEditavel.AddRange(Enumerable.Repeat(true, secoes));
        SensoresSecaoEditavel.Clear();
        SensoresSecaoEditavel.AddRange(Enumerable.Range(0, secoes).Select(_ => (TSensores)(object)SensoresZerados(doses)));
        SensoresSecao = SensoresSecaoEditavel.Select(s => (TSensores)(object)((SensoresPulverizacao)(object)s).Copiar()).ToList();
        Sensores = (TSensores)(object)SensoresZerados(doses);
        StatusControladorEditavel = NovoStatus(secoes);
        StatusControlador = StatusControladorEditavel.Copiar();
    }

    /// <summary>The editable parameters become the stored ones, and the current theoretical doses the dose targets' means, in the registry.</summary>
    public async Task<bool> SalvarConfiguracao()
    {
        Parametros = (TParametro)(object)((ParametroTipoAplicacaoPulverizacao)(object)ParametrosEditaveis).Copiar();
        var sensores = (SensoresPulverizacao)(object)Sensores;
        var metas = ((MetasSensorPulverizacao)(object)MetasSensor).Copiar();
        metas.DoseTeoricaP1 = MetaDose(metas.DoseTeoricaP1, sensores.DoseTeoricaP1);
        metas.DoseTeoricaP2 = MetaDose(metas.DoseTeoricaP2, sensores.DoseTeoricaP2);
        metas.DoseTeoricaP3 = MetaDose(metas.DoseTeoricaP3, sensores.DoseTeoricaP3);
        MetasSensor = (TMetasSensor)(object)metas;
        NotificarPropriedadeAlterada(nameof(Parametros));
        return await Bus.Send(new CadastroMaquina.SalvarParametros(Solicitante, (ParametroTipoAplicacaoPulverizacao)(object)Parametros, metas)).ConfigureAwait(false);
    }

    /// <summary>The host starts the controller: it checks the electronics, lets the controller start, draws its map and follows the GPS and the flow readings.</summary>
    public async Task Iniciar(IdentidadeMapa? mapa = null, CancellationToken cancellationToken = default)
    {
        Configurado = await ChecarConfiguracao(cancellationToken).ConfigureAwait(false);
        await ControladorInicializado(cancellationToken).ConfigureAwait(false);
        if (mapa is not null)
            await InicializarMapaEspecifico(mapa, cancellationToken).ConfigureAwait(false);
        registros = new DisposableContainer();
        registros.Add(Bus.RegisterEventHandler<PosicaoGpsAlterada>(TrocarPosicao));
        registros.Add(Bus.RegisterEventHandler<StatusControladorFluxoIncrementalAlterado>((e, _) => LerFluxo(e.IdentidadeComponente, e.StatusControladorFluxoIncremental.LitrosPorMinuto)));
        registros.Add(Bus.RegisterEventHandler<StatusControladorFluxoAlterado>((e, _) => LerFluxo(e.IdentidadeComponente, e.StatusControladorFluxo.LitrosPorMinuto)));
        Iniciado = true;
        await ConfiguracaoEletronicaControladorAlterada().ConfigureAwait(false);
    }

    /// <summary>The host stops the controller: spraying ends, every section is switched off and the controller finishes.</summary>
    public async Task Parar(CancellationToken cancellationToken = default)
    {
        registros?.Dispose();
        await ciclo.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Iniciado = false;
            StatusControladorEditavel.Status = false;
            foreach (var secao in StatusControladorEditavel.Secoes) secao.Status = false;
            await ControladorFinalizado(cancellationToken).ConfigureAwait(false);
            await FinalizarMapaEspecifico(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ciclo.Release();
        }
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        registros?.Dispose();
    }

    protected virtual Task ControladorInicializado(CancellationToken cancellationToken) => Task.CompletedTask;

    protected virtual Task ControladorFinalizado(CancellationToken cancellationToken) => Task.CompletedTask;

    protected abstract Task Controlando();

    protected virtual Task ChecandoAlarmes() => Task.CompletedTask;

    protected virtual Task ConfiguracaoEletronicaControladorAlterada() => Task.CompletedTask;

    protected abstract Task InicializarMapaEspecifico(IdentidadeMapa mapaIdentidade, CancellationToken cancellationToken);

    protected abstract Task FinalizarMapaEspecifico(CancellationToken cancellationToken);

    /// <summary>Books the step once, however often it is called: worked, transit and stopped times of the work session.</summary>
    protected virtual Task TrocouPosicao(CancellationToken cancellationToken)
    {
        if (passoContabilizado == passo) return Task.CompletedTask;
        passoContabilizado = passo;

        var intervalo = StatusControladorEditavel.DataHora - StatusControlador.DataHora;
        var trabalhando = SessaoDeTrabalho.TempoTrabalhado.Value > 0;
        if (StatusControladorEditavel.Status && !StatusControladorEditavel.Parado)
        {
            SessaoDeTrabalho.TempoTrabalhado += intervalo;
            if (SensoresEditavel is MediaSensorPulverizacao media && MetasSensor is MetasSensorPulverizacao metas
                && MathF.Abs(media.ErroDaDoseP1.Valor) <= metas.ErroDaDoseP1.Desvio)
                TempoTrabalhadoMetaOk += intervalo;
        }
        else if (!StatusControladorEditavel.Parado)
        {
            if (trabalhando) SessaoDeTrabalho.TempoTransladoDuranteTrabalho += intervalo;
            else SessaoDeTrabalho.TempoTransladoAntesTrabalho += intervalo;
        }
        else if (trabalhando)
            SessaoDeTrabalho.TempoParadoDuranteTrabalho += intervalo;
        else
            SessaoDeTrabalho.TempoParadoAntesTrabalho += intervalo;

        PorcentagemQualidade = SessaoDeTrabalho.TempoTrabalhado.Value > 0 ? 100 * TempoTrabalhadoMetaOk.Value / SessaoDeTrabalho.TempoTrabalhado.Value : 0;
        return Task.CompletedTask;
    }

    /// <summary>A dose in L/ha from a flow in L/min over a width in metres, at the current speed; 0 without speed or width.</summary>
    protected float CalcularDose(float litrosPorMinuto, float largura)
    {
        var velocidade = StatusControladorEditavel.SensorPosicao.Velocidade.Value;
        return velocidade > 0 && largura > 0 ? litrosPorMinuto * 600 / (velocidade * largura) : 0;
    }

    protected void NotificarPropriedadeAlterada(string propriedade) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propriedade));

    /// <summary>A summary alarm record stamped now, not yet registered.</summary>
    protected ApontamentoAlarmeResumido CriarAlarmeResumido(IdentidadeAlarme identidadeAlarme) =>
        new(new IdentidadeApontamentoAlarmeResumido(DispositivoAplicando.Identidade, identidadeAlarme, StatusControlador.DataHora),
            SessaoDeTrabalho.Identidade, StatusControlador.SensorPosicao.Posicao, new Second(0), 1);

    protected Task<ApontamentoAlarmeResumido> CadastarAlarmeResumido(IdentidadeAlarme identidadeAlarme) =>
        CadastarAlarmeResumido(CriarAlarmeResumido(identidadeAlarme));

    protected async Task<ApontamentoAlarmeResumido> CadastarAlarmeResumido(ApontamentoAlarmeResumido alarme)
    {
        await ServicoApontamentoAlarmeResumido.Cadastrar(Bus, Solicitante, alarme).ConfigureAwait(false);
        return alarme;
    }

    protected Task<bool> DescadastarAlarmeResumido(ApontamentoAlarmeResumido alarme) =>
        ServicoApontamentoAlarmeResumido.Descadastrar(Bus, Solicitante, alarme);

    /// <summary>Records the work session in the registry when asked to.</summary>
    protected void AlterarSessaoDeTrabalho(bool salvar)
    {
        if (salvar)
            Bus.Send(new CadastroMaquina.AlterarSessaoDeTrabalho(Solicitante, SessaoDeTrabalho)).Forget();
    }

    protected async Task TrocarLayerContinua(IdentidadeMapa mapa, string sensor, CancellationToken cancellationToken)
    {
        LayerContinua = new IdentidadeLayer(mapa, sensor, false);
        await Bus.Send(new TrocarLayerContinua(LayerContinua, sensor), cancellationToken).ConfigureAwait(false);
    }

    protected async Task TrocarLayerContinuaResumida(IdentidadeMapa mapa, string sensor, CancellationToken cancellationToken)
    {
        LayerContinuaResumida = new IdentidadeLayer(mapa, sensor, true);
        await Bus.Send(new TrocarLayerContinua(LayerContinuaResumida, sensor), cancellationToken).ConfigureAwait(false);
    }

    private static StatusControlador NovoStatus(int secoes) => new()
    {
        Secoes = new(new ObservableCollection<StatusSecaoControlador>(Enumerable.Range(0, secoes)
            .Select(i => new StatusSecaoControlador(i, false, false, null, null, null, null, null, null, null, null))))
    };

    private static MetaSensor MetaDose(MetaSensor? meta, float? dose) => (meta ?? new MetaSensor(0, 0, 0, 0)) with { Media = dose ?? 0 };

    private static SensoresPulverizacao SensoresZerados(float[] doses) => new()
    {
        Velocidade = 0, VazaoLpmP1 = 0, VazaoLpmP2 = 0, VazaoLpmP3 = 0, PressaoBarP1 = 0, PressaoBarP2 = 0, PressaoBarP3 = 0,
        DoseTeoricaP1 = doses[0], DoseTeoricaP2 = doses[1], DoseTeoricaP3 = doses[2], DoseRealP1 = 0, DoseRealP2 = 0, DoseRealP3 = 0,
        ErroDaDoseP1 = 0, ErroDaDoseP2 = 0, ErroDaDoseP3 = 0
    };

    /// <summary>Products 1, 2 and 3 take their flow from the flow controllers in slots 1, 3 and 5.</summary>
    private Task LerFluxo(IdentidadeComponente componente, float lpm)
    {
        var dispositivo = DispositivoControlando;
        var produto = dispositivo is null ? -1
            : componente == dispositivo.ComponenteTeorico1.IdentidadeComponente ? 0
            : componente == dispositivo.ComponenteTeorico3.IdentidadeComponente ? 1
            : componente == dispositivo.ComponenteTeorico5.IdentidadeComponente ? 2 : -1;
        if (produto >= 0)
            Volatile.Write(ref litrosPorMinuto[produto], lpm);
        return Task.CompletedTask;
    }

    private async Task TrocarPosicao(PosicaoGpsAlterada fixo, CancellationToken cancellationToken)
    {
        await ciclo.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!Iniciado) return;
            passo++;
            var editavel = StatusControladorEditavel;
            editavel.SensorPosicao = new StatusSensorPosicao(fixo.DataHora, fixo.Posicao, fixo.Velocidade, fixo.Qualidade);
            editavel.DataHora = CoarseSolribexEpochDateTime.FromDateTime(fixo.DataHora.ToLocalDateTime());
            editavel.Parado = fixo.Velocidade.Value < Configuracao.VelocidadeMinima.Value;
            if (passo == 1)
                StatusControlador = editavel.Copiar();
            var segundos = (editavel.DataHora - StatusControlador.DataHora).Value;
            editavel.Area = new SquareMetre(editavel.Status && !editavel.Parado ? fixo.Velocidade.ToMetrePerSecond().Value * segundos * LarguraSecoess.Value : 0);
            PreencherSensores();

            await Controlando().ConfigureAwait(false);
            await ChecandoAlarmes().ConfigureAwait(false);
            await TrocouPosicao(cancellationToken).ConfigureAwait(false);

            StatusControlador = editavel.Copiar();
            if (SensoresEditavel is MediaSensorPulverizacao media)
                Sensores = (TSensores)(object)media.Leitura();
            SensoresSecao = SensoresSecaoEditavel.Select(s => (TSensores)(object)((SensoresPulverizacao)(object)s).Copiar()).ToList();
            NotificarPropriedadeAlterada(nameof(StatusControlador));
        }
        finally
        {
            ciclo.Release();
        }
    }

    /// <summary>Each product's flow, for the machine and shared by width among the sections that are on.</summary>
    private void PreencherSensores()
    {
        if (SensoresEditavel is not MediaSensorPulverizacao media) return;
        media.Reiniciar();
        var lpm = litrosPorMinuto.ToArray();
        media.VazaoLpmP1.Atualizar(lpm[0], true);
        media.VazaoLpmP2.Atualizar(lpm[1], true);
        media.VazaoLpmP3.Atualizar(lpm[2], true);

        var larguraLigada = LarguraSecoess.Value;
        for (var i = 0; i < SensoresSecaoEditavel.Count; i++)
        {
            var secao = (SensoresPulverizacao)(object)SensoresSecaoEditavel[i];
            var parte = StatusControladorEditavel.Secoes[i].Status && larguraLigada > 0 ? DispositivoControlando.Secoes[i].Largura.Value / larguraLigada : 0;
            secao.VazaoLpmP1 = lpm[0] * parte;
            secao.VazaoLpmP2 = lpm[1] * parte;
            secao.VazaoLpmP3 = lpm[2] * parte;
        }
    }
}
