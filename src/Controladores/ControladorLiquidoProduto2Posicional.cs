/*
 * A liquid-spraying controller for one product with positional sections. It checks that its
 * configured components can be found over the message bus and can fill in the position sensor
 * automatically. While running, it listens for H-bridge output status changes.
 * ControladorInicializado subscribes the event handler in a DisposableContainer, and
 * ControladorFinalizado and Dispose release that container.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloBase.DispositivosControlando;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.EntradasDigital.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Microcontroladores.Dados;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores
{
    public class ControladorLiquidoProduto2Posicional : ModeloControladorPulverizacao, IDisposable
    {
        /// <summary>
        /// Holds the event-handler registration made in ControladorInicializado. It stays null
        /// until the controller is first initialized, which is why every use goes through a
        /// null-conditional call.
        /// </summary>
        private DisposableContainer disposable;

        #region Construtores

        public ControladorLiquidoProduto2Posicional(Bus bus, SynchronizationContext synchronizationContext)
            : base(bus, synchronizationContext)
        {
            // Ties this class to one controller type, looked up by its enumeration value from the
            // spraying controller type service.
            IdentidadeTipoControlador = ServicoTipoControladorPulverizacao
                .TipoControlador(IdentidadeTipoControladorPulverizacao
                .ControlandoAplicacaoDeLiquidoOPAIRFLOWConjuntoDeAplicacao1Produto2Posicional);
        }

        #endregion
        #region Métodos Públicos

        /// <inheritdoc />
        public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
        {
            // Without a device there are no component identities to check, so the configuration is
            // reported invalid.
            if (DispositivoControlando == null)
                return false;

            if (DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente is null)
                return false;

            // The position sensor may be either kind. The precise-sensor query is sent only when
            // the plain-sensor lookup fails, because the && short-circuits. The check fails only
            // if neither lookup returns a value.
            if ((await Bus.Send(new ObterSensorPosicao(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken)
                .WithSync())
                .TryGetValue(out SensorPosicao _, out AvisosSensorPosicao _)
                ==
                false
                &&
                (await Bus.Send(new ObterSensorPosicaoPreciso(Solicitante, DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente, true, true), cancellationToken)
                .NoSync())
                .TryGetValue(out SensorPosicaoPreciso _, out AvisosSensorPosicaoPreciso _)
                ==
                false)
                return false;

            // In mock mode, only the position sensor is required. The two device-level digital
            // inputs and every section are skipped.
            if (Mock)
                return true;

            // The device's two theoretical components must both resolve to digital inputs, checked
            // in order. The first missing identity or failed lookup returns false.
            if (DispositivoControlando.ComponenteTeorico1.IdentidadeComponente is null)
                return false;

            if ((await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken)
                .WithSync())
                .TryGetValue(out EntradaDigital _, out AvisosEntradaDigital _)
                ==
                false)
                return false;

            if (DispositivoControlando.ComponenteTeorico2.IdentidadeComponente is null)
                return false;

            if ((await Bus.Send(new ObterEntradaDigital(Solicitante, DispositivoControlando.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken)
                .WithSync())
                .TryGetValue(out EntradaDigital _, out AvisosEntradaDigital _)
                ==
                false)
                return false;

            // Each section needs an H-bridge output in its first component and a digital input in
            // its second. A device with no sections passes this loop and the method returns true.
            foreach (DispositivoControlandoComponenteSecao secao in DispositivoControlando.SecoesComponente)
            {
                if (secao.ComponenteTeorico1.IdentidadeComponente is null)
                    return false;

                if ((await Bus.Send(new ObterSaidaPonteH(Solicitante, secao.ComponenteTeorico1.IdentidadeComponente, true, true), cancellationToken)
                        .WithSync())
                        .TryGetValue(out SaidaPonteH _, out AvisosSaidaPonteH _)
                        ==
                        false)
                    return false;

                if (secao.ComponenteTeorico2.IdentidadeComponente is null)
                    return false;

                if ((await Bus.Send(new ObterEntradaDigital(Solicitante, secao.ComponenteTeorico2.IdentidadeComponente, true, true), cancellationToken)
                    .WithSync())
                    .TryGetValue(out EntradaDigital _, out AvisosEntradaDigital _)
                    ==
                    false)
                    return false;
            }

            // Reached only when every identity was set and every bus lookup produced a value.
            return true;
        }

        /// <inheritdoc />
        public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
        {
            // Auto-configuration writes into the device, so there is nothing to configure without
            // one.
            if (DispositivoControlando == null)
                return false;

            // The device's electronics identity is resolved to a microcontroller, so the
            // plain-sensor search is limited to sensors on that board.
            IdentidadeMicrocontrolador microcontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(Bus, Solicitante, DispositivoControlando.IdentidadeEletronica, cancellationToken).WithSync();


            // Only the position sensor identity is filled in. The first plain sensor on the
            // microcontroller wins. Otherwise, the first precise sensor from a query with no
            // microcontroller filter is used. If neither query yields at least one sensor, the
            // method returns false and the identity is left unchanged.
            if ((await
                Bus.Send(new ObterTodosSensoresPosicao(Solicitante, microcontrolador), cancellationToken)
                .WithSync())
                .TryGetValue(out SensorPosicao[] sensoresPosicao, out AvisosSensorPosicao _)
                &&
                sensoresPosicao.Length > 0)
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensoresPosicao.First().Identidade;
            else if ((await
                Bus.Send(new ObterTodosSensoresPosicaoPreciso(Solicitante, null), cancellationToken)
                .WithSync())
                .TryGetValue(out SensorPosicaoPreciso[] sensoresPosicaoPreciso, out AvisosSensorPosicaoPreciso _)
                &&
                sensoresPosicaoPreciso.Length > 0)
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = sensoresPosicaoPreciso.First().Identidade;
            else
                return false;

            // Evaluates to true, so any path that assigned a sensor reports success whether or not
            // Mock is set.
            return Mock || true;
        }

        #region DISPOSABLE

        /// <inheritdoc />
        protected override void Dispose(bool disposing)
        {
            // Releases the event registration before the base class disposes its own resources.
            disposable?.Dispose();

            base.Dispose(disposing);
        }

        #endregion

        #endregion
        #region Métodos Virtuais

        /// <inheritdoc />
        protected override async Task ControladorInicializado(CancellationToken cancellationToken)
        {
            // The base initialization runs first, and only then is the handler registered.
            await base.ControladorInicializado(cancellationToken).WithSync();

            // Disposing any earlier container before replacing it means a repeated initialization
            // does not leave the previous registration held alongside the new one.
            disposable?.Dispose();
            disposable = new DisposableContainer();

            // The value returned by the registration is kept in the container, so
            // ControladorFinalizado and Dispose can release it together.
            disposable.Add(Bus.RegisterEventHandler<StatusSaidaPonteHAlterado>(EventoEletronica));
        }

        /// <inheritdoc />
        protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            await base.ControladorFinalizado(cancellationToken).WithSync();

            // Ends the subscription once the base finalization has completed. The field keeps
            // pointing to the disposed container until the next initialization replaces it.
            disposable?.Dispose();
        }

        /// <inheritdoc />
        protected override Task Controlando()
        {
            return base.Controlando();
        }

        #endregion
        #region Métodos Privados

        /// <summary>
        /// EventoEletronica
        /// </summary>
        private Task EventoEletronica(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
        {
            // Events that arrive while no device is assigned are ignored and complete immediately.
            if (DispositivoControlando == null)
                return Task.CompletedTask;

            for (int i = 0; i < DispositivoControlando.Secoes.Count; i++)
            {
            }

            return Task.CompletedTask;
        } 

        #endregion
    }
}
