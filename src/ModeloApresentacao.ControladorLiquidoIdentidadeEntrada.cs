/*
 * Generic presentation model for a liquid controller screen whose input carries a controller type
 * identity. On run start it asks the bus for the device session. If that fails, it shows a
 * DANGER-level message through MessageDialog, waits for it, then navigates back. Otherwise it
 * stores the session, builds the controller model from the input's identity through
 * FabricaControladorLiquido and loads its configuration for that session. ComandoSalvar passes
 * saving to that model, so saving needs a successful run start first.
 */
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo;
using Solribex.Maquina.Mensagens.ModuloOperacao.SessoesDoDispositivo.Dados;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Mathematics.Model;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    /// <summary>
    /// The constraint lets OnRunStarting read IdentidadeTipoControladorPulverizacao from any input
    /// type.
    /// </summary>
    public abstract class ModeloApresentacaoControladorLiquidoIdentidadeEntrada<TEntrada> : ModeloApresentacaoBase<TEntrada>
        where TEntrada : ContemIdentidadeControladorLiquido
    {
        private ModeloControladorPulverizacao? _modeloControlador;

        /// <summary>
        /// Begins as a new empty session, so the protected property is never null before run start.
        /// </summary>
        private SessaoDoDispositivo _SessaoDoDispositivo = new SessaoDoDispositivo();

        protected ModeloApresentacaoControladorLiquidoIdentidadeEntrada(Bus bus, MessageDialog messageDialog,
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
                // Assigning an equal value raises no property change.
                if (Equals(_SessaoDoDispositivo, value)) return;
                _SessaoDoDispositivo = value;
                OnPropertyChanged(nameof(SessaoDoDispositivo));
            }
        }

        protected override async Task OnRunStarting(TEntrada input)
        {
            var resultSessaoDoDispositivo = await Bus.Send(
                new ObterSessaoDoDispositivo()).WithSync();
            if (!resultSessaoDoDispositivo.TryGetValue(out var sessaoDominio, out var avisoResultado))
            {
                // The dialog is awaited before navigating back, so the user sees the warning
                // before the screen closes; ModeloControlador stays null.
                await MessageDialog.ShowAsync($"Sessao do Dispositivo não inicializado",
                    $"Aviso: '{avisoResultado}'.", EventLevel.DANGER).WithSync();
                await TaskComandoVoltar().WithSync();
                return;
            }
            // Assigned before the model is created, because LerConfiguracao below reads it.
            SessaoDoDispositivo = sessaoDominio;
            
            var fabricaControladorLiquido = new Controladores.FabricaControladorLiquido(Bus, SynchronizationContext);
            // Only the identity is taken from the input; the factory chooses the controller model
            // from it.
            ModeloControlador = fabricaControladorLiquido.Criar(input.IdentidadeTipoControladorPulverizacao);

            await ModeloControlador.LerConfiguracao(SessaoDoDispositivo).WithSync();
        }

        protected virtual async Task TaskComandoSalvar()
        {
            // Stops a save that comes before OnRunStarting has set the model.
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

            // No result is returned, unlike a save command that reports success as a bool.
            await ModeloControlador.SalvarConfiguracao().WithSync();
        }
    }
}
