/*
 * Defines the spray controller for the LiquidoProduto2Incremental type, which validates and
 * auto-fills its device configuration through requests on the bus. Configuration checking looks up
 * the position sensor first, then the device's two digital inputs, then each section's H-bridge
 * output and digital input. Automatic configuration only fills in the position sensor.
 * Initialization subscribes to H-bridge output status events, and finalization or disposal
 * releases that subscription through the shared container field.
 */
using System.Threading;
using System.Threading.Tasks;

using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores
{
    public class ControladorLiquidoProduto2Incremental
        : ModeloControladorPulverizacao
    {
        /// <summary>
        /// Holds the H-bridge status event registration; it is recreated on each initialization and
        /// disposed on finalization and on Dispose.
        /// </summary>
        private DisposableContainer disposable;
        public ControladorLiquidoProduto2Incremental(Bus bus, SynchronizationContext synchronizationContext)
            : base(bus, synchronizationContext)
        {
            // Fixes the controller type identity at construction, so the base class reports this
            // type before any configuration is loaded.
            this.IdentidadeTipoControlador = ServicoTipoControladorPulverizacao.TipoControlador(IdentidadeTipoControladorPulverizacao.LiquidoProduto2Incremental);
        }
        /// <summary>
        /// Stops at the first missing identity or failed lookup and returns false, so true means
        /// every referenced component was found on the bus.
        /// </summary>
        public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)		
        {
            if (DispositivoControlando == null) return false;
            if (DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente == null) return false;
            // The standard position sensor is tried first; only if it cannot be fetched is the
            // same identity looked up as a precise sensor. Failing both rejects the
            // configuration.
            if (!(await Bus.Send<Result<SensorPosicao, AvisosSensorPosicao>>(new ObterSensorPosicao(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken)).TryGetValue(out _, out _))
                if (!(await Bus.Send(new ObterSensorPosicaoPreciso(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken).NoSync()).TryGetValue(out _, out _)) return false;
            // In mock mode only the position sensor must resolve; the digital inputs and section
            // components are not checked.
            if (Mock) return true;
            if (DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null) return false;
            if (!(await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken)).TryGetValue(out _, out _)) return false;
            if (DispositivoControlando.ComponenteTeorico2.IdentidadeComponente == null) return false;
            if (!(await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken)).TryGetValue(out _, out _)) return false;
            // Each section needs ComponenteTeorico1 to resolve as an H-bridge output and
            // ComponenteTeorico2 as a digital input; a device with no sections passes this loop.
            foreach (var secao in DispositivoControlando.SecoesComponente)
            {
                if (secao.ComponenteTeorico1.IdentidadeComponente == null) return false;
                if (!(await Bus.Send(new ObterSaidaPonteH(Solicitante, secao.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken)).TryGetValue(out _, out _)) return false;
                if (secao.ComponenteTeorico2.IdentidadeComponente == null) return false;
                if (!(await Bus.Send(new ObterEntradaDigital(Solicitante, secao.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken)).TryGetValue(out _, out _)) return false;
            }
            return true;
        }
        /// <summary>
        /// Only the position sensor identity is assigned, and it is written directly onto
        /// DispositivoControlando; false means no sensor of either kind was found.
        /// </summary>
        public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
        {
            if (DispositivoControlando == null) return false;
            var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken);
            // The first sensor returned is used, e.g. sensors [A, B] on the device's
            // microcontroller give A; the precise-sensor query runs only when that list is empty
            // or the request fails, and it passes null instead of the microcontroller identity.
            if ((await Bus.Send(new ObterTodosSensoresPosicao(Solicitante, identidadeMicrocontrolador), cancellationToken)).TryGetValue(out var sensoresPosicao, out _) && sensoresPosicao.Length > 0) DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensoresPosicao[0].Identidade;
            else if ((await Bus.Send(new ObterTodosSensoresPosicaoPreciso(Solicitante, null), cancellationToken)).TryGetValue(out var sensoresPosicaoPreciso, out _) && sensoresPosicaoPreciso.Length > 0) DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensoresPosicaoPreciso[0].Identidade;
            else return false;
            if (Mock) return true;
            return true;
        }
        protected override void Dispose(bool disposing)
        {
            // The event registration is released before the base class disposes, so no handler
            // stays attached to the bus.
            disposable?.Dispose();
            base.Dispose(disposing);
        }
        protected override async Task ControladorInicializado(CancellationToken cancellationToken)
        {
            await base.ControladorInicializado(cancellationToken);
            // Disposing any earlier container first keeps repeated initializations from leaving
            // duplicate handler registrations on the bus.
            disposable?.Dispose();
            disposable = new();
            disposable.Add(Bus.RegisterEventHandler<StatusSaidaPonteHAlterado>(EventoEletronica));
        }
        protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            await base.ControladorFinalizado(cancellationToken);
            disposable?.Dispose();
        }
        protected override Task Controlando()
        {
            return base.Controlando();
        }
        Task EventoEletronica(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
        {
            // Events arriving while no device is configured are ignored and complete immediately.
            if (DispositivoControlando == null) return Task.CompletedTask;
            for (uint i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
            }
            return Task.CompletedTask;
        }
    }
}
