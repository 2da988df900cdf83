// Stand-in for the machine's controller boards and GPS (a device): the components of the machine file, held in
// memory. It answers the requests the module sends, keeps commands and configurations, publishes the status
// events, makes commanded flow controllers read a flow that follows their command, and publishes GPS fixes.
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using Solribex.Mathematics.Model.Dimensions.Speed;
using Solribex.Mathematics.Model.Geographic;
using Solribex.Mathematics.Model.TimeDate;

namespace Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria
{
    public enum QualidadeGps { Invalida, Autonomo, Diferencial, RtkFlutuante, RtkFixo }
}

namespace Solribex.Maquina.Embarcado
{
    using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;

    /// <summary>A GPS fix, as the receiver publishes it.</summary>
    public sealed record PosicaoGpsAlterada(SolribexEpochDateTime DataHora, Posicao Posicao, KilometrePerHour Velocidade, QualidadeGps Qualidade);

    public sealed class Eletronica : IDisposable
    {
        /// <summary>How often the boards publish flow readings and the GPS its fixes.</summary>
        public static readonly TimeSpan Periodo = TimeSpan.FromMilliseconds(250);

        private readonly Bus bus;
        private readonly object sync = new();
        private readonly Dictionary<IdentidadeComponente, ComponenteEmbarcado> componentes = [];
        private readonly Timer timer;
        private readonly TimeSpan periodo;
        private KilometrePerHour velocidade;
        private QualidadeGps qualidade = QualidadeGps.Invalida;
        private Posicao posicao = new(-22.0, -47.0);

        /// <summary>With an infinite period nothing is published by itself: the caller publishes the readings and fixes.</summary>
        public Eletronica(Bus bus, TimeSpan? periodo = null)
        {
            this.bus = bus;
            bus.RegisterHandler<ObterSensorPosicao, Result<SensorPosicao, AvisosSensorPosicao>>(r => Obter<SensorPosicao, AvisosSensorPosicao>(r.Identidade, AvisosSensorPosicao.NaoEncontrado));
            bus.RegisterHandler<ObterTodosSensoresPosicao, Result<SensorPosicao[], AvisosSensorPosicao>>(r => Result<SensorPosicao[], AvisosSensorPosicao>.Ok(Todos<SensorPosicao>(r.Microcontrolador)));
            bus.RegisterHandler<ObterSensorPosicaoPreciso, Result<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>>(r => Obter<SensorPosicaoPreciso, AvisosSensorPosicaoPreciso>(r.Identidade, AvisosSensorPosicaoPreciso.NaoEncontrado));
            bus.RegisterHandler<ObterTodosSensoresPosicaoPreciso, Result<SensorPosicaoPreciso[], AvisosSensorPosicaoPreciso>>(r => Result<SensorPosicaoPreciso[], AvisosSensorPosicaoPreciso>.Ok(Todos<SensorPosicaoPreciso>(r.Microcontrolador)));
            bus.RegisterHandler<ObterEntradaDigital, Result<EntradaDigital, AvisosEntradaDigital>>(r => Obter<EntradaDigital, AvisosEntradaDigital>(r.Identidade, AvisosEntradaDigital.NaoEncontrado));

            bus.RegisterHandler<ObterSaidaPonteH, Result<SaidaPonteH, AvisosSaidaPonteH>>(r => Obter<SaidaPonteH, AvisosSaidaPonteH>(r.Identidade, AvisosSaidaPonteH.NaoEncontrado));
            bus.RegisterHandler<ObterTodasSaidasPonteH, Result<SaidaPonteH[], AvisosSaidaPonteH>>(r => Result<SaidaPonteH[], AvisosSaidaPonteH>.Ok(Todos<SaidaPonteH>(r.Microcontrolador)));
            bus.RegisterHandler<AlterarComandoSaidaPonteH, AvisosSaidaPonteH>(r => Alterar<SaidaPonteH, AvisosSaidaPonteH>(r.Identidade, s => s.Comando = r.Comando, new StatusSaidaPonteHAlterado(r.Identidade, r.Comando), AvisosSaidaPonteH.NaoEncontrado));
            bus.RegisterHandler<ConfigurarSaidaPonteH, AvisosSaidaPonteH>(r => Alterar<SaidaPonteH, AvisosSaidaPonteH>(r.Identidade, s => s.Configuracao = r.Configuracao, null as object, AvisosSaidaPonteH.NaoEncontrado));

            bus.RegisterHandler<ObterSaidaTransistor, Result<SaidaTransistor, AvisosSaidaTransistor>>(r => Obter<SaidaTransistor, AvisosSaidaTransistor>(r.Identidade, AvisosSaidaTransistor.NaoEncontrado));
            bus.RegisterHandler<AlterarComandoSaidaTransistor, AvisosSaidaTransistor>(r => Alterar<SaidaTransistor, AvisosSaidaTransistor>(r.Identidade, s => s.Comando = r.Comando, null as object, AvisosSaidaTransistor.NaoEncontrado));
            bus.RegisterHandler<ConfigurarSaidaTransistor, AvisosSaidaTransistor>(r => Alterar<SaidaTransistor, AvisosSaidaTransistor>(r.Identidade, s => s.Configuracao = r.Configuracao, null as object, AvisosSaidaTransistor.NaoEncontrado));

            bus.RegisterHandler<ObterControladorFluxoIncremental, Result<ControladorFluxoIncremental, AvisosControladorFluxoIncremental>>(r => Obter<ControladorFluxoIncremental, AvisosControladorFluxoIncremental>(r.Identidade, AvisosControladorFluxoIncremental.NaoEncontrado));
            bus.RegisterHandler<ObterTodosControladoresFluxoIncremental, Result<ControladorFluxoIncremental[], AvisosControladorFluxoIncremental>>(r => Result<ControladorFluxoIncremental[], AvisosControladorFluxoIncremental>.Ok(Todos<ControladorFluxoIncremental>(r.Microcontrolador)));
            bus.RegisterHandler<AlterarComandoControladorFluxoIncremental, AvisosControladorFluxoIncremental>(r => Alterar<ControladorFluxoIncremental, AvisosControladorFluxoIncremental>(r.Identidade, c => c.Comando = r.Comando, new ComandoControladorFluxoIncrementalAlterado(r.Identidade, r.Comando), AvisosControladorFluxoIncremental.NaoEncontrado));
            bus.RegisterHandler<ConfigurarControladorFluxoIncremental, AvisosControladorFluxoIncremental>(r => Alterar<ControladorFluxoIncremental, AvisosControladorFluxoIncremental>(r.Identidade, c => c.Configuracao = r.Configuracao.Clone(), new ConfiguracaoControladorFluxoIncrementalAlterado(r.Identidade, r.Configuracao.Clone()), AvisosControladorFluxoIncremental.NaoEncontrado));

            bus.RegisterHandler<ObterControladorFluxo, Result<ControladorFluxo, AvisosControladorFluxo>>(r => Obter<ControladorFluxo, AvisosControladorFluxo>(r.Identidade, AvisosControladorFluxo.NaoEncontrado));
            bus.RegisterHandler<AlterarComandoControladorFluxo, AvisosControladorFluxo>(r => Alterar<ControladorFluxo, AvisosControladorFluxo>(r.Identidade, c => c.Comando = r.Comando, null as object, AvisosControladorFluxo.NaoEncontrado));
            bus.RegisterHandler<ConfigurarControladorFluxo, AvisosControladorFluxo>(r => Alterar<ControladorFluxo, AvisosControladorFluxo>(r.Identidade, c => c.Configuracao = r.Configuracao.Clone(), null as object, AvisosControladorFluxo.NaoEncontrado));

            this.periodo = periodo ?? Periodo;
            timer = new Timer(_ => Publicar().Forget(), null, this.periodo, this.periodo);
        }

        public void Adicionar(ComponenteEmbarcado componente)
        {
            lock (sync)
                componentes[componente.Identidade] = componente;
        }

        /// <summary>Registers a flow controller while running, as a board does when it is plugged in.</summary>
        public Task Cadastrar(ControladorFluxoIncremental controlador)
        {
            Adicionar(controlador);
            return bus.Publish(new ControladorFluxoIncrementalCadastrado(controlador.Identidade));
        }

        public Task Descadastrar(IdentidadeComponente identidade)
        {
            lock (sync)
                componentes.Remove(identidade);
            return bus.Publish(new ControladorFluxoIncrementalDescadastrado(identidade));
        }

        /// <summary>The component as the board holds it now (a copy).</summary>
        public T? Componente<T>(IdentidadeComponente identidade) where T : ComponenteEmbarcado
        {
            lock (sync)
                return componentes.GetValueOrDefault(identidade) is T componente ? (T)componente.Copiar() : null;
        }

        /// <summary>The speed and quality of the fixes the GPS publishes.</summary>
        public void DefinirGps(KilometrePerHour velocidade, QualidadeGps qualidade)
        {
            lock (sync)
            {
                this.velocidade = velocidade;
                this.qualidade = qualidade;
            }
        }

        /// <summary>Raised with a line for each command or configuration a board takes.</summary>
        public event Action<string>? Alterado;

        public void Dispose() => timer.Dispose();

        private Result<T, TAviso> Obter<T, TAviso>(IdentidadeComponente? identidade, TAviso naoEncontrado) where T : ComponenteEmbarcado
        {
            var componente = identidade is null ? null : Componente<T>(identidade);
            return componente is null ? Result<T, TAviso>.Falha(naoEncontrado) : Result<T, TAviso>.Ok(componente);
        }

        private T[] Todos<T>(IdentidadeMicrocontrolador? microcontrolador) where T : ComponenteEmbarcado
        {
            lock (sync)
                return componentes.Values.OfType<T>()
                    .Where(c => microcontrolador is null || c.IdentidadeMicrocontrolador == microcontrolador)
                    .Select(c => (T)c.Copiar()).ToArray();
        }

        private async Task<TAviso> Alterar<T, TAviso>(IdentidadeComponente identidade, Action<T> alteracao, object? evento, TAviso naoEncontrado)
            where T : ComponenteEmbarcado where TAviso : struct, Enum
        {
            string descricao;
            lock (sync)
            {
                if (componentes.GetValueOrDefault(identidade) is not T componente)
                    return naoEncontrado;
                alteracao(componente);
                descricao = $"{typeof(T).Name} {identidade.Valor}: {Descrever(componente)}";
            }

            Alterado?.Invoke(descricao);

            if (evento is not null)
                await Publicar(evento).ConfigureAwait(false);
            return default;
        }

        private static string Descrever(ComponenteEmbarcado componente) => componente switch
        {
            SaidaPonteH s => $"{s.Comando}, {s.Configuracao}",
            SaidaTransistor s => $"{s.Comando}, {s.Configuracao}",
            ControladorFluxoIncremental c => $"{c.Comando}, {c.Configuracao}",
            ControladorFluxo c => $"{c.Comando}, {c.Configuracao}",
            _ => componente.ToString()!
        };

        private Task Publicar(object evento) => evento switch
        {
            StatusSaidaPonteHAlterado e => bus.Publish(e),
            ComandoControladorFluxoIncrementalAlterado e => bus.Publish(e),
            ConfiguracaoControladorFluxoIncrementalAlterado e => bus.Publish(e),
            _ => Task.CompletedTask
        };

        /// <summary>One period: each flow controller reads a flow that moves halfway to its command; the GPS sends a fix.</summary>
        private async Task Publicar()
        {
            var eventos = new List<Func<Task>>();
            PosicaoGpsAlterada fixo;
            lock (sync)
            {
                foreach (var componente in componentes.Values)
                {
                    switch (componente)
                    {
                        case ControladorFluxoIncremental c:
                            var alvoIncremental = c.Comando.LitrosPorMinuto
                                ?? (c.Comando.Potencia is { } potencia ? c.Configuracao.LpmSetPointMax * potencia.Value / 100 : 0);
                            var lidoIncremental = Seguir(c.Status.LitrosPorMinuto, alvoIncremental);
                            c.Status = new StatusControladorFluxoIncremental(lidoIncremental, (c.Status.LitrosPorMinutoFiltrado + lidoIncremental) / 2);
                            var eventoIncremental = new StatusControladorFluxoIncrementalAlterado(c.Identidade, c.Status);
                            eventos.Add(() => bus.Publish(eventoIncremental));
                            break;
                        case ControladorFluxo c:
                            c.Status = new StatusControladorFluxo(Seguir(c.Status.LitrosPorMinuto, c.Comando.LitrosPorMinuto ?? 0));
                            var evento = new StatusControladorFluxoAlterado(c.Identidade, c.Status);
                            eventos.Add(() => bus.Publish(evento));
                            break;
                    }
                }

                // Moves north at the set speed.
                var metros = velocidade.ToMetrePerSecond().Value * periodo.TotalSeconds;
                posicao = posicao with { Latitude = posicao.Latitude + metros / 111_320 };
                fixo = new PosicaoGpsAlterada(new SolribexEpochDateTime(DateTime.UtcNow), posicao, velocidade, qualidade);
            }

            foreach (var publicar in eventos)
                await publicar().ConfigureAwait(false);
            await bus.Publish(fixo).ConfigureAwait(false);
        }

        private static float Seguir(float atual, float alvo) => MathF.Abs(alvo - atual) < 0.05f ? alvo : (atual + alvo) / 2;
    }
}
