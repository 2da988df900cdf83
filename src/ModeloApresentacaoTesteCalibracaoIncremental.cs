/*
 * Runs a calibration test for incremental flow controllers by overriding the steps of a shared
 * calibration test base. Before a run it rejects other controller types. It then loads the
 * theoretical controller to take its current flowmeter constant, and sends commands carrying the
 * theoretical litres or a stop. Status events for the main flow controller are handed to the base
 * reading logic. The new constant is saved to the theoretical configuration first and then to the
 * device. The theoretical controller fetched in ObterDadosEspecificos is kept in a field and
 * modified in SalvarPulsos, so that fetch must come before any save.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public class ModeloApresentacaoTesteCalibracaoIncremental : ModeloApresentacaoTesteCalibracaoBase
    {
        /// <summary>
        /// Holds the theoretical controller loaded by ObterDadosEspecificos; SalvarPulsos edits its
        /// configuration in place and sends it back, so it stays unset until that load has run.
        /// </summary>
        private ControladorFluxoIncrementalTeorico controladorIncrementalTeorico;

        public ModeloApresentacaoTesteCalibracaoIncremental(Bus bus, MessageDialog messageDialog, System.Threading.SynchronizationContext synchronizatonContext, NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
        {

        }

        /// <summary>
        /// Only the three incremental controller variants pass; for any other type
        /// Verify.FailOperation is called with an argument error naming input before the base run
        /// start is reached.
        /// </summary>
        protected override Task OnRunStarting(ModeloControladorPulverizacao input)
        {
            var identidadeControlador = (IdentidadeTipoControladorPulverizacao)input.IdentidadeTipoControlador.Valor;
            if (identidadeControlador is not (IdentidadeTipoControladorPulverizacao.ControladorFluxoIncrementalPorNebulizadorRedundancia
                                        or IdentidadeTipoControladorPulverizacao.ControladorFluxoIncrementalPorNebulizador
                                        or IdentidadeTipoControladorPulverizacao.ControladorFluxoIncrementalPorTorreRedundancia))
                Verify.FailOperation("Identidade do controlador deve ser incremental para teste de calibração incremental", new ArgumentException(null, nameof(input)));

            return base.OnRunStarting(input);
        }

        /// <summary>
        /// The controller type parameter is not used: the same status-changed handler is registered
        /// for every type, and the returned registration lets the caller remove it.
        /// </summary>
        protected override IDisposable? RegistrarEvento(IdentidadeTipoControladorPulverizacao tipoControlador)
        {
            return Bus.RegisterEventHandler<StatusControladorFluxoIncrementalAlterado>(EventoStatusControladorFluxoIncrementalAlterado);
        }

        protected override async Task ObterDadosEspecificos()
        {
            // Resolves the theoretical main flow controller for the current product index, which
            // is also used when saving.
            var identidadeControladorFluxoTeorico = ObterControladorTeoricoFluxoPrincipal(ModeloControlador!.DispositivoControlando!, IndiceProduto);
            controladorIncrementalTeorico = (await Bus.Send(new ObterControladorFluxoIncrementalTeorico(ModeloControlador.DispositivoControlando!.Identidade.IdentidadeDispositivo, identidadeControladorFluxoTeorico))).GetValue();
            // The stored flowmeter constant becomes the starting pulse value shown for
            // calibration.
            PulsosAtuais = controladorIncrementalTeorico.Configuracao.FlowmeterK;
        }

        /// <summary>
        /// With the default parar false the command carries LitrosTeorico; with parar true an empty
        /// command is sent. Success means the returned warning is exactly Nenhum.
        /// </summary>
        protected override async Task<bool> EnviarComandoControladorFluxo(bool parar = false)
        {
            var comando = parar ? new ComandoControladorFluxoIncremental() : new ComandoControladorFluxoIncremental(LitrosTeorico);
            return await Bus.Send(new AlterarComandoControladorFluxoIncremental(ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo, IdentidadeControladorFluxoPrincipal, comando)) == AvisosControladorFluxoIncremental.Nenhum;
        }

        /// <summary>
        /// Saves in two stages. A theoretical save failure shows a dialog and returns false before
        /// the device is touched. Otherwise the device controller is read to obtain its current
        /// configuration.
        /// </summary>
        protected override async Task<bool> SalvarPulsos()
        {
            var identidadeControladorFluxoTeorico = ObterControladorTeoricoFluxoPrincipal(ModeloControlador!.DispositivoControlando!, IndiceProduto);
            controladorIncrementalTeorico.Configuracao.FlowmeterK = NovoPulsos;
            var resultadoSalvarTeorico = await Bus.Send(new ConfigurarControladorFluxoIncrementalTeorico(ModeloControlador.DispositivoControlando!.Identidade.IdentidadeDispositivo, identidadeControladorFluxoTeorico, controladorIncrementalTeorico.Configuracao));

            // Any warning other than Nenhum stops the save here, leaving the device configuration
            // unchanged.
            if(resultadoSalvarTeorico != AvisosControladorFluxoIncrementalTeorico.Nenhum)
            {
                await MessageDialog.ShowAsync($"Falha ao salvar teorico: {resultadoSalvarTeorico}", "Falha", EventLevel.Error);
                return false;
            }


            var resultadoLer = await Bus.Send(new ObterControladorFluxoIncremental(
                ModeloControlador!.DispositivoControlando!.Identidade.IdentidadeDispositivo,
                IdentidadeControladorFluxoPrincipal,
                HistoricoControlado: true,
                DadosEmTempoReal: true));

            // When the device read fails, the device keeps its old constant: the read warning is
            // shown and the save reported as failed, though the theoretical configuration was
            // updated.
            if (resultadoLer.TryGetValue(out var controladorFluxo, out var aviso))
            {
                // Only FlowmeterK is replaced on the configuration just read from the device, so
                // its other settings are written back as they were.
                controladorFluxo.Configuracao.FlowmeterK = NovoPulsos;
                var resultado = await Bus.Send(new ConfigurarControladorFluxoIncremental(ModeloControlador.DispositivoControlando!.Identidade.IdentidadeDispositivo, IdentidadeControladorFluxoPrincipal, controladorFluxo.Configuracao));

                // Reaching this failure leaves the theoretical and device constants different,
                // since the theoretical save has already succeeded.
                if (resultado != AvisosControladorFluxoIncremental.Nenhum)
                {
                    await MessageDialog.ShowAsync($"Falha ao salvar: {resultado}", "Falha", EventLevel.Error);
                    return false;
                }

            }
            else
            {
                await MessageDialog.ShowAsync($"Falha ao salvar: {aviso}", "Falha", EventLevel.Error);
                return false;
            }

            return true;
        }

        private Task EventoStatusControladorFluxoIncrementalAlterado(StatusControladorFluxoIncrementalAlterado notification,
                                                                     CancellationToken cancellationToken)
        {
            // Drops events that arrive before the test has started or that come from another
            // component, such as a second flow controller on the same device.
            if (!TesteIniciado || IdentidadeControladorFluxoPrincipal != notification.IdentidadeComponente)
                return Task.CompletedTask;

            var status = notification.StatusControladorFluxoIncremental;

            // Both the filtered and the raw litres-per-minute readings are passed to the base
            // processing, in that order.
            return ProcessarLeituraFluxo(status.LitrosPorMinutoFiltrado, status.LitrosPorMinuto);
        }
    }
}
