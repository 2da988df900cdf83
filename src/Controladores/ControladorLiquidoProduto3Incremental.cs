/*
 * Configures and checks a liquid spraying controller against the hardware it drives, talking to
 * the embedded components only through bus requests. ChecarConfiguracao resolves each component
 * identity on the controlled device and returns false at the first one that is missing or fails to
 * resolve. ConfigurarAutomaticamente fills in only the position sensor, taking the first one
 * found. A subscription to H-bridge output status events is created when the controller is
 * initialized and is disposed when it is finalized or disposed.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;
using System.Threading;
using System.Threading.Tasks;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores;
public class ControladorLiquidoProduto3Incremental : ModeloControladorPulverizacao
    {
        /// <summary>
        /// Holds the H-bridge event subscription. It stays null until ControladorInicializado first
        /// runs, which is why every use goes through a null-conditional call.
        /// </summary>
        DisposableContainer disposable;

        public ControladorLiquidoProduto3Incremental(Bus bus, SynchronizationContext? synchronizationContext) : base(bus, synchronizationContext)
        {
            // The type identity comes from the pulverization type service, looked up with this
            // controller's enum value.
            IdentidadeTipoControlador = ServicoTipoControladorPulverizacao.TipoControlador
                (IdentidadeTipoControladorPulverizacao.ControladorLiquidoProduto3Incremental);
        }

        /// <summary>
        /// The order matters. The position sensor is checked first, then the Mock shortcut applies,
        /// then the two device-level digital inputs, then each section's H-bridge output and
        /// digital input. The method returns true only when every identity is present and every
        /// lookup succeeds.
        /// </summary>
        public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
        {
            if (DispositivoControlando == null)
                return false;
            if (DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente == null)
                return false;

            var result = await Bus.Send(new ObterSensorPosicao(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken).WithSync();

            // If the identity does not resolve as a plain position sensor, the same identity is
            // retried as a precise one. Either kind satisfies the check.
            if (!result.TryGetValue(out var sensorPosicao, out var _))
            {
                var resultPosicaoPreciso = await Bus.Send(new ObterSensorPosicaoPreciso(Solicitante,
                    DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken).NoSync();
                if (!resultPosicaoPreciso.TryGetValue(out var sensorPosicaoPreciso, out var _))
                    return false;
            }

            // In Mock mode only the position sensor is verified. The digital inputs and section
            // outputs are not looked up.
            if (Mock) return true;

            if (DispositivoControlando.ComponenteTeorico1.IdentidadeComponente == null)
                return false;

            var resultEntrada = await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken).WithSync();

            if (!resultEntrada.TryGetValue(out var entradaDigital, out var _))
                return false;

            if (DispositivoControlando.ComponenteTeorico2.IdentidadeComponente == null)
                return false;
            resultEntrada = await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken).WithSync();

            if (!resultEntrada.TryGetValue(out entradaDigital, out _))
                return false;

            // Every section needs both an H-bridge output and a digital input. A device with no
            // sections passes this loop.
            foreach (var secao in DispositivoControlando.SecoesComponente)
            {
                if (secao.ComponenteTeorico1.IdentidadeComponente == null)
                    return false;

                var resultSaidaPonteH = await Bus.Send(new ObterSaidaPonteH(Solicitante, secao.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken).WithSync();

                if (!resultSaidaPonteH.TryGetValue(out var saidaPonteH, out var _))
                    return false;

                if (secao.ComponenteTeorico2.IdentidadeComponente == null)
                    return false;
                resultEntrada = await Bus.Send(new ObterEntradaDigital(Solicitante, secao.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken).WithSync();

                if (!resultEntrada.TryGetValue(out entradaDigital, out _))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves the microcontroller behind the device's electronic identity and lists its
        /// position sensors. If that request fails or returns an empty array, it asks for all
        /// precise position sensors, passing null instead of the microcontroller. The first element
        /// of whichever list is non-empty is written into the device. For example, with three plain
        /// sensors, index 0 is chosen. The method returns false only when both lists give nothing.
        /// </summary>
        public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
        {
            if (DispositivoControlando == null)
                return false;

            var identidadeMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus,
                        Solicitante,
                        DispositivoControlando.IdentidadeEletronica, cancellationToken).WithSync();

            var result = await Bus.Send(new ObterTodosSensoresPosicao(Solicitante, identidadeMicrocontrolador), cancellationToken).WithSync();
            if (!result.TryGetValue(out var sensorPosicao, out var _) || sensorPosicao.Length == 0)
            {
                var resultPosicaoPreciso = await Bus.Send(new ObterTodosSensoresPosicaoPreciso(Solicitante, null), cancellationToken).WithSync();
                if (!resultPosicaoPreciso.TryGetValue(out var sensorPosicaoPreciso, out var _) || sensorPosicaoPreciso.Length == 0)
                    return false;
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensorPosicaoPreciso[0].Identidade;
            }
            else
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensorPosicao[0].Identidade;

            // Only the position sensor identity is assigned here. The inputs and outputs that
            // ChecarConfiguracao requires keep whatever values they already had.
            if (Mock) return true;
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            // The subscription is released before the base class tears down.
            disposable?.Dispose();
            base.Dispose(disposing);
        }

        protected override async Task ControladorInicializado(CancellationToken cancellationToken)
        {
            await base.ControladorInicializado(cancellationToken).WithSync();
            // Disposing the previous container first prevents a second handler from being
            // registered if initialization runs again.
            disposable?.Dispose();
            disposable = new DisposableContainer();
            // The handle returned by the bus registration is kept in the container, so the
            // subscription is released whenever the container is disposed.
            disposable.Add(Bus.RegisterEventHandler<StatusSaidaPonteHAlterado>(EventoEletronica));
        }

        protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            await base.ControladorFinalizado(cancellationToken).WithSync();
            // Handling stops only after base finalization completes.
            disposable?.Dispose();
        }

        protected override Task Controlando()
        {
            return base.Controlando();
        }

        /// <summary>
        /// Called by the bus for each H-bridge output status change. It returns a completed task
        /// immediately when no device is bound.
        /// </summary>
        Task EventoEletronica(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
        {
            if (DispositivoControlando == null)
                return Task.CompletedTask;

            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
            }

            return Task.CompletedTask;
        }
    }
