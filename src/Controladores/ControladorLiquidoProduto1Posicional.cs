/*
 * Implements a single-product liquid spray controller that works from a position sensor on the
 * controlled device. The configuration check requires a device and a sensor identity that resolves
 * on the bus, first as a standard position sensor and then as a precise one. Outside mock mode it
 * also requires an identity for component 1. Automatic configuration assigns the first position
 * sensor found. Initialization subscribes to H-bridge output status events through a container
 * that finalization and disposal release.
 */
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.SessoesDeTrabalho;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicao;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SensoresPosicaoPreciso;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores
{
    public class ControladorLiquidoProduto1Posicional : ModeloControladorPulverizacao
    {        
        /// <summary>
        /// Holds the event subscriptions created in ControladorInicializado; it stays null until
        /// the first initialization.
        /// </summary>
        private DisposableContainer? disposable;       
        
        public ControladorLiquidoProduto1Posicional(Bus bus, SynchronizationContext synchronizationContext)
            : base(bus, synchronizationContext)
        {       
            // The controller type identity comes from the spray controller type service, keyed by
            // this controller's enumerated kind.
            IdentidadeTipoControlador = ServicoTipoControladorPulverizacao.TipoControlador(
                IdentidadeTipoControladorPulverizacao.ControladorLiquidoProduto1Posicional);             
        }
        
        public override async Task<bool> ChecarConfiguracao(CancellationToken cancellationToken)
        {
            // Without a device, the check fails before any bus call is made.
            if (DispositivoControlando == null) return false;             
            
            if (DispositivoControlando.ComponenteTeoricoSensorPosicao
                    .IdentidadeComponente == null) return false;
            
            var resultSensorPosicao = await Bus.Send(new ObterSensorPosicao(
                    Solicitante, DispositivoControlando!.ComponenteTeoricoSensorPosicao.IdentidadeComponente!, true, true),
                cancellationToken);
            
            // If the identity does not resolve as a standard position sensor, the same identity is
            // tried as a precise sensor, so either kind satisfies the check.
            if (!resultSensorPosicao.TryGetValue(out var sensorPosicao, out var avisosPosicao))
            {                      
                var resultSensorPosicaoPreciso = await Bus.Send(new ObterSensorPosicaoPreciso(
                        Solicitante,
                        DispositivoControlando!.ComponenteTeoricoSensorPosicao.IdentidadeComponente!, true, true),
                    cancellationToken).NoSync();

                if (!resultSensorPosicaoPreciso.TryGetValue(out var sensorPosicaoPreciso, out var avisosPosicaoPreciso))
                    return false;
                
            }

            // Mock mode returns at this point, so only the sensor check applies and component 1
            // may be unset.
            if (this.Mock) return true;
            
            if (DispositivoControlando!.ComponenteTeorico1.IdentidadeComponente == null)
                return false;
           
            return true;
        }        
        
        public override async Task<bool> ConfigurarAutomaticamente(CancellationToken cancellationToken)
        {            
            if (DispositivoControlando == null) return false;
            
            // The microcontroller is found from the device's electronic identity and is used only
            // to query the standard sensor list.
            var idMicrocontrolador = await ServicoSessaoDeTrabalho.ObterMicrocontrolador(
                Bus, Solicitante, DispositivoControlando!.IdentidadeEletronica, cancellationToken);

            var resultSensorPosicao = await Bus.Send(new ObterTodosSensoresPosicao(Solicitante, idMicrocontrolador), cancellationToken);
            // A failed or empty standard list falls back to precise sensors. For example, with
            // zero standard and two precise sensors, the first precise sensor is assigned. If both
            // lists are empty, the method returns false and the identity is left unchanged.
            if (!resultSensorPosicao.TryGetValue(out var sensorPosicao, out var avisosPosicao) || sensorPosicao.Length == 0)
            {
                // Null is passed here rather than the microcontroller id used for the standard
                // query.
                var resultSensorPosicaoPreciso = await Bus.Send(new ObterTodosSensoresPosicaoPreciso(Solicitante, null), cancellationToken);
                if (!resultSensorPosicaoPreciso.TryGetValue(out var sensorPosicaoPreciso,
                        out var avisosPosicaoPreciso) || sensorPosicaoPreciso.Length == 0)
                    return false;

                // The first entry is taken in the order the bus returned it.
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente =
                    sensorPosicaoPreciso[0].Identidade;
            }
            else
            {
                DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente =
                    sensorPosicao[0].Identidade;
            }
            
            return true;
        }      
        
        protected override void Dispose(bool disposing)
        {
            // Subscriptions are released before the base class disposes.
            disposable?.Dispose();
            base.Dispose(disposing);
        }
        
        protected override async Task ControladorInicializado(CancellationToken cancellationToken)
        {
            await base.ControladorInicializado(cancellationToken);
            // Disposing any earlier container first keeps a repeated initialization from leaving a
            // second handler registered.
            disposable?.Dispose();
            disposable = new DisposableContainer();
            // The registration handle is kept so that finalization or disposal can unsubscribe it.
            disposable.Add(Bus.RegisterEventHandler<StatusSaidaPonteHAlterado>(EventoEletronica));
        }

        protected override async Task ControladorFinalizado(CancellationToken cancellationToken)
        {
            await base.ControladorFinalizado(cancellationToken);
            // Unsubscribes only after the base finalization has completed.
            disposable?.Dispose();
        }

        protected override Task Controlando()
        {
            return base.Controlando();
        }
        
        private Task EventoEletronica(StatusSaidaPonteHAlterado notification, CancellationToken cancellationToken)
        {
            // Events that arrive while no device is assigned are ignored and complete at once.
            if (DispositivoControlando == null) return Task.CompletedTask;

            for (var i = 0; i < DispositivoControlando!.Secoes.Count; i++)
            {
            }
            
            return Task.CompletedTask;
        }         
    }
}
