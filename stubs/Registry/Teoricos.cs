// Stand-in for the registry's stored (theoretical) components (Solribex.Maquina.Embarcado.ComponentesTeorico):
// the configuration kept for each component slot, and the requests that read and write it.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados
{
    public sealed class ControladorFluxoIncrementalTeorico
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }

        public required ConfiguracaoControladorFluxoIncremental Configuracao { get; set; }
    }

    public enum AvisosControladorFluxoIncrementalTeorico { Nenhum, NaoEncontrado, Ok = Nenhum }
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental
{
    using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;

    public sealed record ObterControladorFluxoIncrementalTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Identidade)
        : IRequest<Result<ControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>>;

    /// <summary>Stores the configuration of a slot; a note, when given, goes with the registry's record of it.</summary>
    public sealed record ConfigurarControladorFluxoIncrementalTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Identidade, ConfiguracaoControladorFluxoIncremental Configuracao,
        string? Observacao = null)
        : IRequest<AvisosControladorFluxoIncrementalTeorico>;
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados
{
    public sealed class ControladorFluxoTeorico
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }

        public required ConfiguracaoControladorFluxo Configuracao { get; set; }
    }

    public enum AvisosControladorFluxoTeorico { Nenhum, NaoEncontrado, NENHUM = Nenhum, Ok = Nenhum }

    public sealed record ObterControladorFluxoTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Identidade)
        : IRequest<Result<ControladorFluxoTeorico, AvisosControladorFluxoTeorico>>;

    /// <summary>Stores the configuration of a slot; a note, when given, goes with the registry's record of it.</summary>
    public sealed record ConfigurarControladorFluxoTeorico(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Identidade, ConfiguracaoControladorFluxo Configuracao,
        string? Observacao = null)
        : IRequest<AvisosControladorFluxoTeorico>;
}


namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasPonteH.Dados
{
    public sealed class SaidaPonteHTeorica
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }

        public ConfiguracaoSaidaPonteH? ConfiguracaoSaidaPonteH { get; set; }
    }

    public sealed record ObterSaidaPonteHTeorica(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Identidade) : IRequest<SaidaPonteHTeorica>;
}

namespace Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados
{
    public sealed class SaidaTransistorTeorica
    {
        public required IdentidadeComponenteTeorico Identidade { get; init; }

        public ConfiguracaoSaidaTransistor? ConfiguracaoTransistor { get; set; }
    }

    public sealed record ObterSaidaTransistorTeorica(IdentidadeDispositivo Solicitante, IdentidadeComponenteTeorico Identidade) : IRequest<SaidaTransistorTeorica>;
}
