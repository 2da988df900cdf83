// Stand-in for the registry's devices (Solribex.Maquina.Mensagens / Cadastro): the device session, the controlling
// device with its sections and component slots, the applying device, the work session and alarm records.
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.Alarmes.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Time;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados
{
    /// <summary>The registry's slot for a component: which real component fills it.</summary>
    public sealed record IdentidadeComponenteTeorico(int Valor);

    public sealed class ComponenteTeorico
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }

        public IdentidadeComponente? IdentidadeComponente { get; set; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados
{
    public sealed record IdentidadeDispositivo(int Valor);

    public sealed record IdentidadeEletronica(int Valor);

    public sealed record IdentidadeDispositivoControlando(IdentidadeDispositivo IdentidadeDispositivo, int Valor);

    public sealed record Secao(int Numero, Metre Largura);

    public sealed class DispositivoControlando : DispositivoControlandoComponente
    {
        public required IdentidadeDispositivoControlando Identidade { get; init; }

        public required IdentidadeEletronica IdentidadeEletronica { get; init; }

        public required List<Secao> Secoes { get; init; }

        /// <summary>The component slots of each section, in the order of Secoes.</summary>
        public required List<DispositivoControlandoComponenteSecao> SecoesComponente { get; init; }

        public IEnumerable<ComponenteTeorico> Componentes =>
            new[] { ComponenteTeoricoSensorPosicao, ComponenteTeorico0, ComponenteTeorico1, ComponenteTeorico2, ComponenteTeorico3, ComponenteTeorico4, ComponenteTeorico5, ComponenteTeorico6 }
                .Concat(SecoesComponente.SelectMany(s => new[] { s.ComponenteTeorico0, s.ComponenteTeorico1, s.ComponenteTeorico2, s.ComponenteTeorico3, s.ComponenteTeorico4, s.ComponenteTeorico5 }));
    }

    /// <summary>The device's own component slots: position sensor, flow controllers and main valves.</summary>
    public abstract class DispositivoControlandoComponente
    {
        public required ComponenteTeorico ComponenteTeoricoSensorPosicao { get; init; }
        public required ComponenteTeorico ComponenteTeorico0 { get; init; }
        public required ComponenteTeorico ComponenteTeorico1 { get; init; }
        public required ComponenteTeorico ComponenteTeorico2 { get; init; }
        public required ComponenteTeorico ComponenteTeorico3 { get; init; }
        public required ComponenteTeorico ComponenteTeorico4 { get; init; }
        public required ComponenteTeorico ComponenteTeorico5 { get; init; }
        public required ComponenteTeorico ComponenteTeorico6 { get; init; }
    }

    public sealed record IdentidadeDispositivoAplicando(IdentidadeDispositivo IdentidadeDispositivo, int Valor);

    public sealed class DispositivoAplicando
    {
        public required IdentidadeDispositivoAplicando Identidade { get; init; }
    }
}

namespace Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando
{
    /// <summary>A section's slots: valves and inputs, per product.</summary>
    public sealed class DispositivoControlandoComponenteSecao
    {
        public required ComponenteTeorico ComponenteTeorico0 { get; init; }
        public required ComponenteTeorico ComponenteTeorico1 { get; init; }
        public required ComponenteTeorico ComponenteTeorico2 { get; init; }
        public required ComponenteTeorico ComponenteTeorico3 { get; init; }
        public required ComponenteTeorico ComponenteTeorico4 { get; init; }
        public required ComponenteTeorico ComponenteTeorico5 { get; init; }
    }
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados
{
    public sealed record IdentidadeSessaoDoDispositivo(IdentidadeDispositivo IdentidadeDispositivo, int Valor);

    public sealed class SessaoDoDispositivo
    {
        public IdentidadeSessaoDoDispositivo Identidade { get; init; } = new(new IdentidadeDispositivo(0), 0);
    }
}

namespace Solribex.Mathematics.Model.Geographic
{
    public readonly record struct Posicao(double Latitude, double Longitude);
}

namespace Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho
{
    using Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados;

    public sealed record IdentidadeSessaoDeTrabalho(int Valor);

    /// <summary>A work session: its times and the indicators of the work done in it.</summary>
    public sealed class SessaoDeTrabalho
    {
        public required IdentidadeSessaoDeTrabalho Identidade { get; init; }

        public Second TempoTrabalhado { get; set; }
        public Second TempoTransladoAntesTrabalho { get; set; }
        public Second TempoTransladoDuranteTrabalho { get; set; }
        public Second TempoTransladoDepoisTrabalho { get; set; }
        public Second TempoParadoAntesTrabalho { get; set; }
        public Second TempoParadoDuranteTrabalho { get; set; }
        public Second TempoParadoDepoisTrabalho { get; set; }

        public ColecaoValorIndicador ColecaoValorIndicador { get; set; } = new([]);

        public SessaoDeTrabalho Copiar() => (SessaoDeTrabalho)MemberwiseClone();
    }
}

namespace Solribex.Maquina.Mensagens.ModuloControlador.Indicadores.Dados
{
    public sealed record ValorIndicador(string Nome, float Valor);

    public sealed record ColecaoValorIndicador(IReadOnlyList<ValorIndicador> Valores);
}

namespace Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados
{
    using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho;

    public sealed record IdentidadeApontamentoAlarmeResumido(IdentidadeDispositivoAplicando DispositivoAplicando, IdentidadeAlarme Alarme, CoarseSolribexEpochDateTime DataHora);

    /// <summary>A summary alarm record: which alarm, when, where, and for how long.</summary>
    public sealed class ApontamentoAlarmeResumido(IdentidadeApontamentoAlarmeResumido identidade, IdentidadeSessaoDeTrabalho sessaoDeTrabalho,
        Posicao posicao, Second duracao, int ocorrencias)
    {
        public IdentidadeApontamentoAlarmeResumido Identidade { get; } = identidade;

        public IdentidadeSessaoDeTrabalho SessaoDeTrabalho { get; } = sessaoDeTrabalho;

        public Posicao Posicao { get; } = posicao;

        public Second Duracao { get; set; } = duracao;

        public int Ocorrencias { get; } = ocorrencias;

        public override string ToString() => $"{Identidade.Alarme} em {Identidade.DataHora} ({Duracao.Value:0} s)";
    }
}
