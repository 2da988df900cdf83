/*
 * Presentation model for a liquid controller screen, started with a controller type identity.
 * OnRunStarting asks the bus for the device session. If that fails, it raises ShowPopupErro and
 * navigates back. Otherwise it stores the session, builds the controller model through
 * FabricaControladorLiquido and has the model read its configuration for that session.
 * ComandoSalvar hands saving to the same model, so it can only work after a successful run start
 * has set ModeloControlador.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public abstract class ModeloApresentacaoControladorLiquidoIdentidade : ModeloApresentacaoBase<IdentidadeTipoControladorPulverizacao>
    {
        /// <summary>
        /// Carries a (title, message) pair when the session cannot be obtained; this class shows no
        /// dialog itself, so the error is seen only if a subscriber displays it.
        /// </summary>
        public EventHandler<(string, string)>? ShowPopupErro;

        private ModeloControladorPulverizacao? _modeloControlador;

        /// <summary>
        /// Starts as a new empty session, so derived classes never read null before OnRunStarting
        /// replaces it.
        /// </summary>
        private SessaoDoDispositivo _SessaoDoDispositivo = new SessaoDoDispositivo();

        protected ModeloApresentacaoControladorLiquidoIdentidade(Bus bus, MessageDialog messageDialog,
            SynchronizationContext synchronizatonContext, NavigationController navigationController)
            : base(bus, messageDialog, synchronizatonContext, navigationController)
        {
            ComandoSalvar = new SynchronizedCommand(TaskComandoSalvar);
        }

        public ModeloControladorPulverizacao? ModeloControlador
        {
            get => _modeloControlador;
            private set
            {
                // Skips the change notification when the same instance, or an equal one, is
                // assigned again.
                if (Equals(_modeloControlador, value)) return;
                _modeloControlador = value;
                OnPropertyChanged(nameof(ModeloControlador));
            }
        }

        public ICommand ComandoSalvar { get; }

        protected SessaoDoDispositivo SessaoDoDispositivo
        {
            get => _SessaoDoDispositivo;
            private set
            {
                if (Equals(_SessaoDoDispositivo, value)) return;
                _SessaoDoDispositivo = value;
                OnPropertyChanged(nameof(SessaoDoDispositivo));
            }
        }

        protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
        {
            var resultSessaoDoDispositivo = await Bus.Send(
                new ObterSessaoDoDispositivo()).WithSync();
            // On failure the warning text goes into the popup and the method returns early,
            // leaving ModeloControlador null.
            if (!resultSessaoDoDispositivo.TryGetValue(out var sessaoDominio, out var avisoResultado))
            {
                ShowPopupErro?.Invoke(this, ($"Sessao do Dispositivo não inicializado", $"Aviso: '{avisoResultado}'"));
                await TaskComandoVoltar().WithSync();
                return;
            }
            // Stored before the model is built, because LerConfiguracao below receives this
            // property.
            SessaoDoDispositivo = sessaoDominio;
            
            var fabricaControladorLiquido = new Controladores.FabricaControladorLiquido(Bus, SynchronizationContext);
            ModeloControlador = fabricaControladorLiquido.Criar(input);

            // Configuration loading is awaited, so run start finishes only after the model holds
            // the stored settings.
            await ModeloControlador.LerConfiguracao(SessaoDoDispositivo).WithSync();
        }

        protected virtual async Task<bool> TaskComandoSalvar()
        {
            // Guards against saving before OnRunStarting has created the model, for example when
            // the session lookup failed.
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

            // The bool from SalvarConfiguracao is returned as the command task's result.
            return await ModeloControlador.SalvarConfiguracao().WithSync();
        }
    }
}
