// Stand-in for the host's registry of settings (Solribex.Maquina.Cadastro): the stored settings of one machine, as
// the machine file gives them. It answers the registry requests on the bus and keeps what is written to it.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.Sensores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.ApontamentosAlarmeResumido.Dados;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;

namespace Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo
{
    public enum AvisosSessaoDoDispositivo { Nenhum, NaoEncontrada }

    public sealed record ObterSessaoDoDispositivo : IRequest<Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>;
}

namespace Solribex.Maquina.Cadastro
{
    /// <summary>What the registry keeps for the controller of a device.</summary>
    public sealed record ConfiguracaoCadastrada(DispositivoControlando DispositivoControlando, DispositivoAplicando DispositivoAplicando,
        SessaoDeTrabalho SessaoDeTrabalho, ParametroTipoAplicacaoPulverizacao Parametros, MetasSensorPulverizacao MetasSensor,
        float[] NiveisTanque, bool Mock);

    public sealed record ObterConfiguracaoCadastrada(IdentidadeDispositivo Solicitante) : IRequest<ConfiguracaoCadastrada>;

    public sealed record SalvarParametros(IdentidadeDispositivo Solicitante, ParametroTipoAplicacaoPulverizacao Parametros, MetasSensorPulverizacao MetasSensor) : IRequest<bool>;

    public sealed record AlterarSessaoDeTrabalho(IdentidadeDispositivo Solicitante, SessaoDeTrabalho SessaoDeTrabalho) : IRequest<bool>;

    public sealed class Cadastro
    {
        private readonly object sync = new();
        private readonly Dictionary<IdentidadeComponenteTeorico, ConfiguracaoControladorFluxoIncremental> fluxoIncremental = [];
        private readonly Dictionary<IdentidadeComponenteTeorico, ConfiguracaoControladorFluxo> fluxo = [];

        public Cadastro(Bus bus, SessaoDoDispositivo sessaoDoDispositivo, ConfiguracaoCadastrada configuracao, IdentidadeMicrocontrolador microcontrolador)
        {
            SessaoDoDispositivo = sessaoDoDispositivo;
            Configuracao = configuracao;

            bus.RegisterHandler<ObterSessaoDoDispositivo, Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>>(_ => Result<SessaoDoDispositivo, AvisosSessaoDoDispositivo>.Ok(SessaoDoDispositivo));
            bus.RegisterHandler<ObterConfiguracaoCadastrada, ConfiguracaoCadastrada>(_ => Configuracao);
            bus.RegisterHandler<ObterMicrocontrolador, IdentidadeMicrocontrolador>(r => r.Eletronica == Configuracao.DispositivoControlando.IdentidadeEletronica ? microcontrolador : null!);
            bus.RegisterHandler<SalvarParametros, bool>(r => Escrever(() => Configuracao = Configuracao with { Parametros = r.Parametros.Copiar(), MetasSensor = r.MetasSensor.Copiar() }, "parâmetros salvos"));
            bus.RegisterHandler<AlterarSessaoDeTrabalho, bool>(r => Escrever(() => SessoesDeTrabalho.Add(r.SessaoDeTrabalho.Copiar()), "sessão de trabalho alterada"));
            bus.RegisterHandler<CadastrarApontamentoAlarmeResumido, bool>(r => Escrever(() => Alarmes.Add(r.Apontamento), "alarme registrado: " + r.Apontamento));
            bus.RegisterHandler<DescadastrarApontamentoAlarmeResumido, bool>(r => Escrever(() => Alarmes.Remove(r.Apontamento), "alarme removido: " + r.Apontamento));

            bus.RegisterHandler<ObterControladorFluxoIncrementalTeorico, Result<ControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>>(r =>
                Existe(r.Identidade)
                    ? Result<ControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>.Ok(new() { Identidade = r.Identidade, Configuracao = Ler(fluxoIncremental, r.Identidade).Clone() })
                    : Result<ControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>.Falha(AvisosControladorFluxoIncrementalTeorico.NaoEncontrado));
            bus.RegisterHandler<ConfigurarControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>(r =>
                Existe(r.Identidade) && Escrever(() => fluxoIncremental[r.Identidade] = r.Configuracao.Clone(), $"configuração do controlador de fluxo incremental {r.Identidade.Valor} salva: {r.Configuracao} {r.Observacao}")
                    ? AvisosControladorFluxoIncrementalTeorico.Nenhum : AvisosControladorFluxoIncrementalTeorico.NaoEncontrado);
            bus.RegisterHandler<ObterControladorFluxoTeorico, Result<ControladorFluxoTeorico, AvisosControladorFluxoTeorico>>(r =>
                Existe(r.Identidade)
                    ? Result<ControladorFluxoTeorico, AvisosControladorFluxoTeorico>.Ok(new() { Identidade = r.Identidade, Configuracao = Ler(fluxo, r.Identidade).Clone() })
                    : Result<ControladorFluxoTeorico, AvisosControladorFluxoTeorico>.Falha(AvisosControladorFluxoTeorico.NaoEncontrado));
            bus.RegisterHandler<ConfigurarControladorFluxoTeorico, AvisosControladorFluxoTeorico>(r =>
                Existe(r.Identidade) && Escrever(() => fluxo[r.Identidade] = r.Configuracao.Clone(), $"configuração do controlador de fluxo {r.Identidade.Valor} salva: {r.Configuracao} {r.Observacao}")
                    ? AvisosControladorFluxoTeorico.Nenhum : AvisosControladorFluxoTeorico.NaoEncontrado);
            bus.RegisterHandler<ObterSaidaPonteHTeorica, SaidaPonteHTeorica>(r => new SaidaPonteHTeorica { Identidade = r.Identidade });
            bus.RegisterHandler<ObterSaidaTransistorTeorica, SaidaTransistorTeorica>(r => new SaidaTransistorTeorica { Identidade = r.Identidade });
        }

        public SessaoDoDispositivo SessaoDoDispositivo { get; }

        public ConfiguracaoCadastrada Configuracao { get; private set; }

        public List<ApontamentoAlarmeResumido> Alarmes { get; } = [];

        public List<SessaoDeTrabalho> SessoesDeTrabalho { get; } = [];

        /// <summary>Raised with a line for each write.</summary>
        public event Action<string>? Escrito;

        public void DefinirConfiguracao(IdentidadeComponenteTeorico identidade, ConfiguracaoControladorFluxoIncremental configuracao) => fluxoIncremental[identidade] = configuracao;

        public void DefinirConfiguracao(IdentidadeComponenteTeorico identidade, ConfiguracaoControladorFluxo configuracao) => fluxo[identidade] = configuracao;

        private T Ler<T>(Dictionary<IdentidadeComponenteTeorico, T> configuracoes, IdentidadeComponenteTeorico identidade) where T : new()
        {
            lock (sync)
                return configuracoes.TryGetValue(identidade, out var configuracao) ? configuracao : configuracoes[identidade] = new T();
        }

        public ConfiguracaoControladorFluxoIncremental ConfiguracaoFluxoIncremental(IdentidadeComponenteTeorico identidade) => Ler(fluxoIncremental, identidade);

        public ConfiguracaoControladorFluxo ConfiguracaoFluxo(IdentidadeComponenteTeorico identidade) => Ler(fluxo, identidade);

        private bool Existe(IdentidadeComponenteTeorico identidade) => Configuracao.DispositivoControlando.Componentes.Any(c => c.Identidade == identidade);

        private bool Escrever(Action escrita, string descricao)
        {
            lock (sync)
                escrita();
            Escrito?.Invoke(descricao);
            return true;
        }
    }
}
