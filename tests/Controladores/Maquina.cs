/*
 * Builds one test machine. The machine file is loaded onto a fresh bus, which yields the cadastro,
 * the electronics and the map, and a controller factory is made on the same bus. Tests create
 * controllers through it and feed in the outside world: flow readings are published as incremental
 * flow-controller status events, and GPS fixes as position events one second apart, timed by a
 * clock held by each instance. Disposing the machine disposes the electronics.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Mapa.Mensagens.Mapas.Dados;
using Solribex.Maquina.Cadastro;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores;
using Solribex.Maquina.Embarcado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;

namespace ControladorLiquido.Tests.Controladores;

/// <summary>The example's machine on the stand-ins, with the boards silent: the test sends the fixes and readings.</summary>
public sealed class Maquina : IDisposable
{
    /// <summary>
    /// Read once from the test output folder and shared by all tests; variants are made with
    /// `with`, so nothing here should change it.
    /// </summary>
    public static ArquivoMaquina Arquivo { get; } = ArquivoMaquina.Ler(Path.Combine(AppContext.BaseDirectory, "maquina.json"));

    /// <summary>
    /// Each fix advances this clock by one second. It is kept per instance, so separate machines do
    /// not share time.
    /// </summary>
    private DateTime agora = new(2026, 12, 13, 10, 0, 0, DateTimeKind.Local);

    public Maquina(ArquivoMaquina? arquivo = null)
    {
        (Cadastro, Eletronica, Mapa) = (arquivo ?? Arquivo).Carregar(Bus, Timeout.InfiniteTimeSpan);
        Fabrica = new FabricaControladorLiquido(Bus, new SynchronizationContext());
    }

    public Bus Bus { get; } = new();
    public Cadastro Cadastro { get; }
    public Eletronica Eletronica { get; }
    public Mapa Mapa { get; }
    public FabricaControladorLiquido Fabrica { get; }

    public async Task<ModeloControladorPulverizacao> Controlador(IdentidadeTipoControladorPulverizacao tipo, bool iniciar = true)
    {
        var controlador = Fabrica.Criar(tipo);
        // Reads the configuration from the cadastro's device session. Map 1 is started only when
        // asked for.
        await controlador.LerConfiguracao(Cadastro.SessaoDoDispositivo);
        if (iniciar) await controlador.Iniciar(new IdentidadeMapa(1));
        return controlador;
    }

    /// <summary>Switches spraying and the given sections on.</summary>
    public static void Ligar(ModeloControladorPulverizacao controlador, params int[] secoes)
    {
        controlador.StatusControladorEditavel.Status = true;
        foreach (var secao in secoes) controlador.StatusControladorEditavel.Secoes[secao].Status = true;
    }

    public Task Fluxo(int componente, float litrosPorMinuto) =>
        Bus.Publish(new StatusControladorFluxoIncrementalAlterado(new IdentidadeComponente(componente), new StatusControladorFluxoIncremental(litrosPorMinuto, litrosPorMinuto)));

    /// <summary>GPS fixes one second apart.</summary>
    public async Task Posicoes(int quantas, float kmh, QualidadeGps qualidade = QualidadeGps.RtkFixo)
    {
        for (var i = 0; i < quantas; i++)
        {
            agora = agora.AddSeconds(1);
            // Each fix is stamped in UTC at the same fixed position, so only time, speed and
            // quality change.
            await Bus.Publish(new PosicaoGpsAlterada(new SolribexEpochDateTime(agora.ToUniversalTime()), new Posicao(-22, -47), new KilometrePerHour(kmh), qualidade));
        }
    }

    /// <summary>The machine file's parameters, changed.</summary>
    public static Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao.ParametroTipoAplicacaoPulverizacao Parametros(
        Action<Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao.ParametroTipoAplicacaoPulverizacao> alterar)
    {
        // Works on a copy, so the shared file parameters stay unchanged for other tests.
        var copia = Arquivo.Parametros.Copiar();
        alterar(copia);
        return copia;
    }

    /// <summary>
    /// The names of the alarms currently in the cadastro, in its order, duplicates included.
    /// </summary>
    public IEnumerable<string> Alarmes => Cadastro.Alarmes.Select(a => a.Identidade.Alarme.Nome);

    public void Dispose() => Eletronica.Dispose();
}
