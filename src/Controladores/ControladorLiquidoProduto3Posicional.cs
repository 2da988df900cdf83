/*
 * Implements the liquid spraying controller for the three-product positional type. Configuration
 * checks and automatic configuration both look up a position sensor over the bus, trying the
 * regular sensor queries first and the precise ones only when those fail. Initialization
 * subscribes to H-bridge output status events, and finalization or disposal releases that
 * subscription. The `disposable` container is the only state the lifecycle methods share.
 */
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Framework.Aplicacao.Messaging;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores
{
    public class ControladorLiquidoProduto3Posicional : ModeloControladorPulverizacao, IDisposable
    {
        /// <summary>
        /// Holds the event subscription made in ControladorInicializado; it stays null until the
        /// first initialization, so the null-conditional disposals are harmless before then.
        /// </summary>
        DisposableContainer? disposable;

        public ControladorLiquidoProduto3Posicional(Bus bus, SynchronizationContext? synchronizationContext) : base(bus, synchronizationContext)
        {
            // The type identity comes from the service for Produto3Posicional, the same identity
            // the factory maps to this class.
            IdentidadeTipoControlador = ServicoTipoControladorPulverizacao.TipoControlador(IdentidadeTipoControladorPulverizacao.Produto3Posicional);
        }

        public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
        {
            // Returns false as soon as any requirement is unmet: no device, no sensor identity, no
            // sensor found, or (outside Mock) no identity on ComponenteTeorico1.
            if (DispositivoControlando == null)
                return false;

            if (DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente == null)
                return false;

            // The empty blocks mean a found sensor just falls through; the precise-sensor query is
            // sent only when the regular one yields no value, and both use the same component
            // identity.
            if ((await Bus.Send(new ObterSensorPosicao(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken)).TryGetValue(out var sensorPosicao, out var avisosSensorPosicao))
            { }
            else if ((await Bus.Send(new ObterSensorPosicaoPreciso(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken).NoSync()).TryGetValue(out var sensorPosicaoPreciso, out var avisosSensorPosicaoPreciso))
            { } else
                return false;

            // In Mock mode the requirement on ComponenteTeorico1 is not checked.
            if (Mock)
                return true;

            if (DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
                return false;

            return true;
        }

        public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
        {
            if (DispositivoControlando == null)
                return false;

            // The microcontroller is resolved from the device's electronic identity and narrows
            // the regular sensor search below.
            var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);

            // An empty sensor array counts as failure here, so the search moves on to precise
            // sensors.
            if ((await Bus.Send(new ObterTodosSensoresPosicao(Solicitante, identidadeMicrocontrolador), cancellationToken)).TryGetValue(out var sensores, out var avisosSensores) && sensores.Length != 0)
            {
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensores[0].Identidade;
            }
            else if ((await Bus.Send(new ObterTodosSensoresPosicaoPreciso(Solicitante, null), cancellationToken)).TryGetValue(out var sensoresPreciso, out var avisosSensoresPreciso) && sensoresPreciso.Length != 0)
            {
                // This fallback sends null instead of the microcontroller identity and takes the
                // first precise sensor returned.
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensoresPreciso[0].Identidade;
            }
            else
                return false;

            if (Mock)
                return true;

            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // Releases the event subscription before the base class disposes its own resources.
            disposable?.Dispose();

            base.Dispose(disposing);
        }

        protected async override Task ControladorInicializado(CancellationToken cancellationToken)
        {
            await base.ControladorInicializado(cancellationToken);

            // Disposing any earlier container first keeps at most one handler registered when the
            // controller is initialized again.
            disposable?.Dispose();
            disposable = new();
            disposable.Add(Bus.RegisterEventHandler<StatusSaidaPonteHAlterado>(new TransientEventMessageHandler<StatusSaidaPonteHAlterado>(EventoEletronica)));
        }

        protected async override Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            await base.ControladorFinalizado(cancellationToken);

            // Unregisters the H-bridge status handler only after the base finalization has
            // finished.
            disposable?.Dispose();
        }

        protected override Task Controlando()
        {
            return base.Controlando();
        }

        /// <summary>
        /// Handles H-bridge output status changes and always completes synchronously; with no
        /// device being controlled it returns at once.
        /// </summary>
        Task EventoEletronica(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
        {
            if (DispositivoControlando == null)
                return Task.CompletedTask;

            for (var i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
            }
            return Task.CompletedTask;
        }
    }
}
