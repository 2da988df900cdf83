/*
 * Edits two per-product liquid flow settings, calibrated return and valve inversion, for the
 * product the operator picks from a list of one to three names. OnRunStarting fills
 * ListaDeProdutos from the controller type and selects the first entry. Each selection change
 * reloads both toggles from ModeloControlador.Parametros and leaves Save disabled, while each
 * toggle change enables Save. SalvarConfiguracao writes the toggles into the matching slot of
 * ParametrosEditaveis and asks ModeloControlador to save, re-enabling Save on failure so the
 * operator can retry. A name's position in ListaDeProdutos is the only link between that name and
 * its P1, P2 or P3 slot.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Linq;
using Solribex.Framework.Aplicacao;
using Solribex.Presentation.View;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public class ModeloApresentacaoConfiguracaoDeFluxoDoOperadorAvancado : ModeloApresentacaoControladorLiquidoIdentidade
    {
        /// <summary>
        /// Display names in slot order: index 0 is product P1, 1 is P2 and 2 is P3. A blank stored
        /// name is shown as the matching StringsLiquido default, so the list holds no blank
        /// entries. The list is cleared and rebuilt on each run start.
        /// </summary>
        public ObservableCollection<string> ListaDeProdutos { get; } = new ObservableCollection<string>();      
        /// <summary>
        /// Both commands run through SynchronizedCommand: Save starts SalvarConfiguracao, and Back
        /// starts TaskComandoVoltar from the base class. The dialog is also kept in a local field
        /// for the save error messages.
        /// </summary>
        public ModeloApresentacaoConfiguracaoDeFluxoDoOperadorAvancado(Bus bus, MessageDialog dialog, System.Threading.SynchronizationContext sync, NavigationController navigation) : base(bus, dialog, sync, navigation)
        {
            this.messageDialog = dialog;
            ComandoSalvar = new SynchronizedCommand(SalvarConfiguracao);
            ComandoVoltar = new SynchronizedCommand(TaskComandoVoltar);
        }
        private MessageDialog messageDialog;
        private System.Windows.Input.ICommand _ComandoSalvar;
        public System.Windows.Input.ICommand ComandoSalvar
        {
            get
            {
                return _ComandoSalvar;
            }
            set
            {
                if (object.Equals(_ComandoSalvar, value))
                {
                    return;
                }
                _ComandoSalvar = value;
                OnPropertyChanged("ComandoSalvar");
            }
        }
        private System.Windows.Input.ICommand _ComandoVoltar;
        public System.Windows.Input.ICommand ComandoVoltar
        {
            get
            {
                return _ComandoVoltar;
            }
            set
            {
                if (object.Equals(_ComandoVoltar, value))
                {
                    return;
                }
                _ComandoVoltar = value;
                OnPropertyChanged("ComandoVoltar");
            }
        }
        private System.Windows.Input.ICommand _ShowPopupSalvar;
        public System.Windows.Input.ICommand ShowPopupSalvar
        {
            get
            {
                return _ShowPopupSalvar;
            }
            set
            {
                if (object.Equals(_ShowPopupSalvar, value))
                {
                    return;
                }
                _ShowPopupSalvar = value;
                OnPropertyChanged("ShowPopupSalvar");
            }
        }
        /// <summary>
        /// Run after a successful save. Nothing in this class assigns it, so it has to be set
        /// through the public setter, and the null-conditional call skips it while it is unset.
        /// </summary>
        private System.Windows.Input.ICommand _ShowPopupSalvoComSucesso;
        public System.Windows.Input.ICommand ShowPopupSalvoComSucesso
        {
            get
            {
                return _ShowPopupSalvoComSucesso;
            }
            set
            {
                if (object.Equals(_ShowPopupSalvoComSucesso, value))
                {
                    return;
                }
                _ShowPopupSalvoComSucesso = value;
                OnPropertyChanged("ShowPopupSalvoComSucesso");
            }
        }
        private string _ProdutoSelecionado;
        public string ProdutoSelecionado
        {
            get
            {
                return _ProdutoSelecionado;
            }
            set
            {
                if (String.Equals(_ProdutoSelecionado, value, StringComparison.Ordinal))
                {
                    return;
                }
                // The comparison is ordinal, so a selection counts as a change only when the text
                // differs exactly; picking the same name again does not reload the toggles. The
                // reload runs before this property notifies, so the toggles already hold the new
                // product's values when the selection change is announced.
                _ProdutoSelecionado = value;
                 OnProdutoSelecionadoChanged();
                OnPropertyChanged("ProdutoSelecionado");
            }
        }

        private bool _RetornoCalibrado;
        public bool RetornoCalibrado
        {
            get
            {
                return _RetornoCalibrado;
            }
            set
            {
                if (_RetornoCalibrado == value)
                {
                    return;
                }
                _RetornoCalibrado = value;
                 // Any real change, including one made while SetarConfiguracoes loads values,
                 // enables Save; the loader turns it off again afterwards.
                 OnRetornoCalibradoChanged();
                OnPropertyChanged("RetornoCalibrado");
            }
        }
        private bool _InverterValvula;
        public bool InverterValvula
        {
            get
            {
                return _InverterValvula;
            }
            set
            {
                if (_InverterValvula == value)
                {
                    return;
                }
                _InverterValvula = value;
                 OnInverterValvulaChanged();
                OnPropertyChanged("InverterValvula");
            }
        }

        /// <summary>
        /// Bound to the Save button's enabled state. It becomes true after an operator edit or a
        /// failed save, and false after loading or a successful save.
        /// </summary>
        private bool _IsSalvarEnabled;
        public bool IsSalvarEnabled
        {
            get
            {
                return _IsSalvarEnabled;
            }
            set
            {
                if (_IsSalvarEnabled == value)
                {
                    return;
                }
                _IsSalvarEnabled = value;
                OnPropertyChanged("IsSalvarEnabled");
            }
        }

        /// <summary>
        /// Parametros is validated after base setup has run. The product list is built and P1 is
        /// selected, and Save is cleared last, after everything else has been loaded.
        /// </summary>
        protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
        {
            await base.OnRunStarting(input).WithSync();
            Solribex.Validation.Requires.NotNull(ModeloControlador?.Parametros);
            SetarListaDeProdutos(input);      
            // Assigning the first name runs SetarConfiguracoes through the setter. First needs a
            // non-empty list, so a controller type outside the six mapped below throws
            // InvalidOperationException here.
            ProdutoSelecionado = ListaDeProdutos.First();
            IsSalvarEnabled = false;
        }

        private void SetarListaDeProdutos(IdentidadeTipoControladorPulverizacao idTipoControladorPulverizacao)
        {
            Solribex.Validation.Requires.NotNull(ModeloControlador?.Parametros);
            ListaDeProdutos.Clear();

            // Maps the controller type to the number of products it carries; legacy and current
            // variants share the same counts. For example, TerraPresencaDupla gives 2, so only the
            // P1 and P2 blocks below run and the list ends with two names.
            var numProdutos = idTipoControladorPulverizacao switch
            {
                IdentidadeTipoControladorPulverizacao.TerraPresenca_Legado => 1,
                IdentidadeTipoControladorPulverizacao.TerraPresencaDupla_Legado => 2,
                IdentidadeTipoControladorPulverizacao.TerraPresencaTripla_Legado => 3,
                IdentidadeTipoControladorPulverizacao.TerraPresenca => 1,
                IdentidadeTipoControladorPulverizacao.TerraPresencaDupla => 2,
                IdentidadeTipoControladorPulverizacao.TerraPresencaTripla => 3,
                _ => 0
            };
            string nomeProduto;
            if (numProdutos > 0)
            {
                nomeProduto = ModeloControlador.Parametros.NomeProdutoP1;
                ListaDeProdutos.Add(string.IsNullOrWhiteSpace(nomeProduto) ? StringsLiquido.Produto1 : nomeProduto);
            }
            if (numProdutos > 1)
            {
                nomeProduto = ModeloControlador.Parametros.NomeProdutoP2;
                ListaDeProdutos.Add(string.IsNullOrWhiteSpace(nomeProduto) ? StringsLiquido.Produto2 : nomeProduto);
            }
            if (numProdutos > 2)
            {
                nomeProduto = ModeloControlador.Parametros.NomeProdutoP3;
                ListaDeProdutos.Add(string.IsNullOrWhiteSpace(nomeProduto) ? StringsLiquido.Produto3 : nomeProduto);
            }
        }
        /// <summary>
        /// Loads the toggles for the selected slot from Parametros. A null selection returns early
        /// and leaves the current toggles and Save state unchanged.
        /// </summary>
        private void SetarConfiguracoes()
        {
            Solribex.Validation.Requires.NotNull(ModeloControlador?.Parametros);
            if (ProdutoSelecionado == null)
                return;
            
            // The slot is found by position, and IndexOf returns the first match, so if two
            // products share a display name, selecting either one loads P1. Null stored values
            // read as false through GetValueOrDefault.
            switch (ListaDeProdutos.IndexOf(ProdutoSelecionado))
            {
                case 0:
                    RetornoCalibrado = ModeloControlador.Parametros.RetornoCalibradoP1.GetValueOrDefault();
                    InverterValvula = ModeloControlador.Parametros.InverterValvulaP1.GetValueOrDefault();
                    break;
                case 1:
                    RetornoCalibrado = ModeloControlador.Parametros.RetornoCalibradoP2.GetValueOrDefault();
                    InverterValvula = ModeloControlador.Parametros.InverterValvulaP2.GetValueOrDefault();
                    break;
                case 2:
                    RetornoCalibrado = ModeloControlador.Parametros.RetornoCalibradoP3.GetValueOrDefault();
                    InverterValvula = ModeloControlador.Parametros.InverterValvulaP3.GetValueOrDefault();
                    break;
                default:
                    RetornoCalibrado = false;
                    InverterValvula = false;
                    break;
            }
            // Loading the toggles fired their change handlers and enabled Save. This resets it so
            // that switching products alone does not offer a save.
            IsSalvarEnabled = false;
        }

        /// <summary>
        /// Stages the current toggles into ParametrosEditaveis for the selected slot only, then
        /// persists through ModeloControlador.SalvarConfiguracao. The other slots keep whatever
        /// ParametrosEditaveis already holds.
        /// </summary>
        private async void SalvarConfiguracao()
        {
            Solribex.Validation.Requires.NotNull(ModeloControlador, nameof(ModeloControlador));
            if (ProdutoSelecionado == null)
            {
                // With nothing selected, no slot can be chosen, so the error is shown and Save
                // stays available.
                await messageDialog.ShowAsync(StringsLiquido.ErroSalvar).WithSync();
                IsSalvarEnabled = true;
                return;
            }
            switch (ListaDeProdutos.IndexOf(ProdutoSelecionado))
            {
                case 0:
                    ModeloControlador.ParametrosEditaveis.RetornoCalibradoP1 = RetornoCalibrado;
                    ModeloControlador.ParametrosEditaveis.InverterValvulaP1 = InverterValvula;
                    break;
                case 1:
                    ModeloControlador.ParametrosEditaveis.RetornoCalibradoP2 = RetornoCalibrado;
                    ModeloControlador.ParametrosEditaveis.InverterValvulaP2 = InverterValvula;
                    break;
                case 2:
                    ModeloControlador.ParametrosEditaveis.RetornoCalibradoP3 = RetornoCalibrado;
                    ModeloControlador.ParametrosEditaveis.InverterValvulaP3 = InverterValvula;
                    break;
                // An unmatched index stages nothing but clears both toggles, which re-enables Save
                // through their handlers, and the save below still runs.
                default:
                    RetornoCalibrado = false;
                    InverterValvula = false;
                    break;
            }
            

            var sucesso = await ModeloControlador.SalvarConfiguracao().WithSync();

            // A failed save leaves the staged values in place and re-enables Save so the same edit
            // can be retried.
            if (!sucesso)
            {
                await messageDialog.ShowAsync(StringsLiquido.ErroSalvar).WithSync();
                IsSalvarEnabled = true;
                return;
            }

            // Save is turned off before the confirmation runs, so the button is already disabled
            // while the popup shows.
            IsSalvarEnabled = false;
            ShowPopupSalvoComSucesso?.Execute(null);
        }
        
        private void OnRetornoCalibradoChanged()
        {
            IsSalvarEnabled = true;
        }

        private void OnInverterValvulaChanged()
        {
            IsSalvarEnabled = true;
        }

        private void OnProdutoSelecionadoChanged()
        {
            SetarConfiguracoes();
        }
    }
}
