// Stand-in for the host's loading of one machine (Solribex.Maquina.Cadastro): reads the machine file (JSON) into the
// registry, the controller boards and the map stand-ins, all on one bus.
using System.Text.Json;
using System.Text.Json.Serialization;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mapa.Mensagens.LayersImutaveis;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Embarcado;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Mathematics.Model.Dimensions.Length;

namespace Solribex.Maquina.Cadastro;

/// <summary>A board component and the state it is in: an output's command, a flow controller's commanded flow.</summary>
public sealed record ComponenteArquivo(string Tipo, int Id, int? Microcontrolador, bool Horario, float Potencia, float? LitrosPorMinuto,
    ConfiguracaoControladorFluxoIncremental? Configuracao);

public sealed record SlotsArquivo(int? SensorPosicao, int?[] Componentes, int?[][] Secoes);

public sealed record ConfiguracaoFluxoArquivo(float PotenciaMinima, float PotenciaMaxima, float ZonaMorta, float PotenciaInicial, float IncrementoMaximo, float PulsosPorLitro, float FlowmeterK);

/// <summary>The machine file: the controller type, sections and widths, components and the slots they fill,
/// parameters per product, sensor targets, tank levels and the stored flow-controller configurations by slot.</summary>
public sealed record ArquivoMaquina(string Tipo, int Dispositivo, int Eletronica, int Microcontrolador, bool Mock, float[] Secoes,
    ComponenteArquivo[] Componentes, SlotsArquivo Slots, ParametroTipoAplicacaoPulverizacao Parametros, MetasSensorPulverizacao? Metas,
    float[] NiveisTanque, Dictionary<string, ConfiguracaoControladorFluxoIncremental>? ConfiguracoesFluxoIncremental,
    Dictionary<string, ConfiguracaoFluxoArquivo>? ConfiguracoesFluxo)
{
    private static readonly JsonSerializerOptions Opcoes = new() { PropertyNameCaseInsensitive = true, ReadCommentHandling = JsonCommentHandling.Skip };

    public static ArquivoMaquina Ler(string caminho) => JsonSerializer.Deserialize<ArquivoMaquina>(File.ReadAllText(caminho), Opcoes)!;

    /// <summary>Puts the machine into the stand-ins: the registry, the boards and the map answer on the bus from now on.</summary>
    public (Cadastro Cadastro, Eletronica Eletronica, Mapa.Mensagens.LayersImutaveis.Mapa Mapa) Carregar(Bus bus, TimeSpan? periodo = null)
    {
        var eletronica = new Eletronica(bus, periodo);
        foreach (var c in Componentes)
        {
            var identidade = new IdentidadeComponente(c.Id);
            var micro = new IdentidadeMicrocontrolador(c.Microcontrolador ?? Microcontrolador);
            eletronica.Adicionar(c.Tipo switch
            {
                nameof(SensorPosicao) => new SensorPosicao { Identidade = identidade, IdentidadeMicrocontrolador = micro },
                nameof(SensorPosicaoPreciso) => new SensorPosicaoPreciso { Identidade = identidade, IdentidadeMicrocontrolador = micro },
                nameof(EntradaDigital) => new EntradaDigital { Identidade = identidade, IdentidadeMicrocontrolador = micro },
                nameof(SaidaPonteH) => new SaidaPonteH { Identidade = identidade, IdentidadeMicrocontrolador = micro, Comando = new(c.Horario ? 100 : 0, c.Horario, false) },
                nameof(SaidaTransistor) => new SaidaTransistor { Identidade = identidade, IdentidadeMicrocontrolador = micro, Comando = new(c.Potencia) },
                nameof(ControladorFluxoIncremental) => new ControladorFluxoIncremental
                {
                    Identidade = identidade, IdentidadeMicrocontrolador = micro, Configuracao = c.Configuracao ?? new(),
                    Comando = c.LitrosPorMinuto is { } lpm ? new(lpm) : new()
                },
                nameof(ControladorFluxo) => new ControladorFluxo { Identidade = identidade, IdentidadeMicrocontrolador = micro, Comando = c.LitrosPorMinuto is { } lpm ? new(lpm) : new() },
                _ => throw new InvalidDataException("Tipo de componente desconhecido: " + c.Tipo)
            });
        }

        ComponenteTeorico Slot(int identidade, int? componente) =>
            new() { Identidade = new IdentidadeComponenteTeorico(identidade), IdentidadeComponente = componente is { } id ? new IdentidadeComponente(id) : null };
        int? Componente(int?[] lista, int indice) => indice < lista.Length ? lista[indice] : null;

        var dispositivo = new IdentidadeDispositivo(Dispositivo);
        var controlando = new DispositivoControlando
        {
            Identidade = new IdentidadeDispositivoControlando(dispositivo, Dispositivo),
            IdentidadeEletronica = new IdentidadeEletronica(Eletronica),
            Secoes = Secoes.Select((largura, i) => new Secao(i + 1, new Metre(largura))).ToList(),
            SecoesComponente = Secoes.Select((_, i) =>
            {
                var slots = i < Slots.Secoes.Length ? Slots.Secoes[i] : [];
                return new DispositivoControlandoComponenteSecao
                {
                    ComponenteTeorico0 = Slot(1000 + 10 * i, Componente(slots, 0)), ComponenteTeorico1 = Slot(1001 + 10 * i, Componente(slots, 1)),
                    ComponenteTeorico2 = Slot(1002 + 10 * i, Componente(slots, 2)), ComponenteTeorico3 = Slot(1003 + 10 * i, Componente(slots, 3)),
                    ComponenteTeorico4 = Slot(1004 + 10 * i, Componente(slots, 4)), ComponenteTeorico5 = Slot(1005 + 10 * i, Componente(slots, 5))
                };
            }).ToList(),
            ComponenteTeoricoSensorPosicao = Slot(100, Slots.SensorPosicao),
            ComponenteTeorico0 = Slot(101, Componente(Slots.Componentes, 0)), ComponenteTeorico1 = Slot(102, Componente(Slots.Componentes, 1)),
            ComponenteTeorico2 = Slot(103, Componente(Slots.Componentes, 2)), ComponenteTeorico3 = Slot(104, Componente(Slots.Componentes, 3)),
            ComponenteTeorico4 = Slot(105, Componente(Slots.Componentes, 4)), ComponenteTeorico5 = Slot(106, Componente(Slots.Componentes, 5)),
            ComponenteTeorico6 = Slot(107, Componente(Slots.Componentes, 6))
        };

        var configuracao = new ConfiguracaoCadastrada(controlando,
            new DispositivoAplicando { Identidade = new IdentidadeDispositivoAplicando(dispositivo, Dispositivo) },
            new SessaoDeTrabalho { Identidade = new IdentidadeSessaoDeTrabalho(1) },
            Parametros, Metas ?? new MetasSensorPulverizacao(), NiveisTanque, Mock);
        var cadastro = new Cadastro(bus, new SessaoDoDispositivo { Identidade = new(dispositivo, 1) }, configuracao, new IdentidadeMicrocontrolador(Microcontrolador));

        // Stored configurations are named by the device slot they belong to, as "ComponenteTeorico1".
        ComponenteTeorico SlotPorNome(string nome) => (ComponenteTeorico)typeof(DispositivoControlando).GetProperty(nome)!.GetValue(controlando)!;
        foreach (var (nome, c) in ConfiguracoesFluxoIncremental ?? [])
            cadastro.DefinirConfiguracao(SlotPorNome(nome).Identidade, c);
        foreach (var (nome, c) in ConfiguracoesFluxo ?? [])
            cadastro.DefinirConfiguracao(SlotPorNome(nome).Identidade, new ConfiguracaoControladorFluxo
            {
                PotenciaMinima = new Percent(c.PotenciaMinima), PotenciaMaxima = new Percent(c.PotenciaMaxima), ZonaMorta = new Percent(c.ZonaMorta),
                PotenciaInicial = new Percent(c.PotenciaInicial), IncrementoMaximo = new Percent(c.IncrementoMaximo), PulsosPorLitro = c.PulsosPorLitro, FlowmeterK = c.FlowmeterK
            });

        return (cadastro, eletronica, new Mapa.Mensagens.LayersImutaveis.Mapa(bus));
    }
}
