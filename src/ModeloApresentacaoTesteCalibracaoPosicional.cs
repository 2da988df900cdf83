/*
 * Runs a positional calibration test, in which a liquid flow controller is commanded to deliver a
 * set volume, and then saves a new pulses-per-liter constant. Before the base run starts, the
 * controller type is checked. The stored constant is read from the theoretical flow controller, a
 * target-volume or stop command is sent to the real one, and its status events are forwarded to
 * the base processing. The field controladorPosicionalTeorico is set in ObterDadosEspecificos and
 * reused by SalvarPulsos, so that read must come before any save.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao {
    public class ModeloApresentacaoTesteCalibracaoPosicional : ModeloApresentacaoTesteCalibracaoBase {

        /// <summary>
        /// Theoretical flow controller cached by ObterDadosEspecificos. SalvarPulsos changes its
        /// PulsosPorLitro in place and sends its whole configuration back, so it stays null until
        /// that read has run.
        /// </summary>
        private ControladorFluxoTeorico controladorPosicionalTeorico;

        public ModeloApresentacaoTesteCalibracaoPosicional(
            Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext,
            NavigationController navigationController
        ) : base(bus, messageDialog, synchronizatonContext, navigationController) { }

        protected override async Task OnRunStarting(ModeloControladorPulverizacao input) {
            // A direct cast, so a Valor of any other type throws InvalidCastException here rather
            // than reaching the type check below.
            var identidadeControlador = (IdentidadeTipoControladorPulverizacao)input.IdentidadeTipoControlador.Valor;

            // todos os tipos de controlador de frequencia suportam controle por posição (ie. "controlar  até 37,05 litros")

            if (!(identidadeControlador is IdentidadeTipoControladorPulverizacao.ControladorFrequenciaRotativo or IdentidadeTipoControladorPulverizacao.ControladorFrequenciaRotativoSensor)) {
                Verify.FailOperation("Identidade do controlador deve ser posicional para teste de calibração posicional", new ArgumentException(null, nameof(input)));
            }

            // Reached only after the type check, so the base run never starts for an unsupported
            // controller.
            await base.OnRunStarting(input);
        }

        /// <summary>
        /// The controller type argument is not used. Every StatusControladorFluxoAlterado event is
        /// delivered, and the handler does the filtering itself.
        /// </summary>
        protected override IDisposable RegistrarEvento(IdentidadeTipoControladorPulverizacao tipoControlador) =>
            Bus.RegisterEventHandler<StatusControladorFluxoAlterado>(EventoStatusControladorFluxoPosicionalAlterado);

        protected override async Task ObterDadosEspecificos() {
            // Resolves the theoretical counterpart of the main flow controller for the product at
            // IndiceProduto.
            var identidadeControladorFluxoTeorico = ObterControladorTeoricoFluxoPrincipal(ModeloControlador.DispositivoControlando, IndiceProduto);

            var result =  await Bus.Send(
                new ObterControladorFluxoTeorico(
                    ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    identidadeControladorFluxoTeorico
                )
            ).WithSync();

            controladorPosicionalTeorico = result.GetValue();
            // The test starts from the constant already stored, so PulsosAtuais reflects the
            // current calibration.
            PulsosAtuais = controladorPosicionalTeorico.Configuracao.PulsosPorLitro;
        }

        protected override async Task<bool> EnviarComandoControladorFluxo(bool parar = false) {

            // When parar is false, the command carries the target volume LitrosTeorico (for
            // example 37.05 liters). When parar is true, the parameterless command is sent
            // instead.
            var comandoControladorFluxo = !parar ? new ComandoControladorFluxo(LitrosTeorico)
                                                        : new ComandoControladorFluxo();

            var avisos = await Bus.Send(
                new AlterarComandoControladorFluxo(
                    ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    IdentidadeControladorFluxoPrincipal,
                    comandoControladorFluxo
                )
            ).WithSync();

            // Any warning value other than Nenhum counts as the command not being accepted.
            return avisos == AvisosControladorFluxo.Nenhum;
        }

        protected override async Task<bool> SalvarPulsos() {

            var identidadeControladorFluxoTeorico = ObterControladorTeoricoFluxoPrincipal(ModeloControlador.DispositivoControlando, IndiceProduto);

            // Changes the cached configuration object, so the local copy holds NovoPulsos even if
            // the send below reports a warning.
            controladorPosicionalTeorico.Configuracao.PulsosPorLitro = NovoPulsos;

            var avisosControladorFluxo = await Bus.Send(
                new ConfigurarControladorFluxoTeorico(
                    ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                    identidadeControladorFluxoTeorico,
                    controladorPosicionalTeorico.Configuracao
                )
            ).WithSync();

            // When the theoretical save fails, a dialog is shown and the method returns early, so
            // the real controller is never read or changed.
            if (avisosControladorFluxo != AvisosControladorFluxoTeorico.Nenhum) {
                await MessageDialog.ShowAsync($"Falha ao salvar teorico: {avisosControladorFluxo}",
                                              "Falha",
                                              EventLevel.Warning).WithSync();
                return false;
            }

            // The real controller is read fresh, so only PulsosPorLitro changes and the rest of
            // its configuration is sent back as read.
            var resultControladorFluxo = await Bus.Send(new ObterControladorFluxo(
                ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                IdentidadeControladorFluxoPrincipal, true, true)).WithSync();

            if (resultControladorFluxo.TryGetValue(out var controladorFluxo, out var avisosObterControladorFluxo)) {
                controladorFluxo.Configuracao.PulsosPorLitro = NovoPulsos;

                var avisosConfigurarControladorFluxo = await Bus.Send(
                    new ConfigurarControladorFluxo(
                        ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        IdentidadeControladorFluxoPrincipal,
                        controladorFluxo.Configuracao
                    )
                ).WithSync();

                // At this point the theoretical controller already holds NovoPulsos, so a failure
                // here leaves the two controllers with different constants.
                if (avisosConfigurarControladorFluxo != AvisosControladorFluxo.Nenhum) {
                    await MessageDialog.ShowAsync($"Falha ao salvar: {avisosConfigurarControladorFluxo}",
                                                  "Falha",
                                                  EventLevel.Warning).WithSync();
                    return false;
                }
            }
            else {
                // A real controller that cannot be read keeps its old constant, so the save is
                // reported as failed.
                await MessageDialog.ShowAsync($"Falha ao salvar: {avisosObterControladorFluxo}",
                                              "Falha",
                                              EventLevel.Warning).WithSync();
                return false;
            }

            // Returns true only when the theoretical save and the real save both report Nenhum.
            return true;
        }

        private Task EventoStatusControladorFluxoPosicionalAlterado(StatusControladorFluxoAlterado notification, CancellationToken cancellationToken) {

            // Drops events that arrive before the test starts and events from any component other
            // than the main flow controller.
            if (!TesteIniciado || IdentidadeControladorFluxoPrincipal != notification.IdentidadeComponente) {
                return Task.CompletedTask;
            }

            var statusControladorFluxo = notification.StatusControladorFluxo;

            // Hands the liters-per-minute reading from the status to the base processing for this
            // test.
            return ProcessarLeituraFluxo(statusControladorFluxo.LitrosPorMinuto, statusControladorFluxo.LitrosPorMinuto);
        }
    }
}
