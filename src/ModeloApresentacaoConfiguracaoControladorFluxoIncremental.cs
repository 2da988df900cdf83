/*
 * Backs a screen that edits the incremental flow controller configuration for one, two or three
 * products, moving it between a stored copy held by theoretical components and the device
 * electronics through the message bus. On run start it builds two index-aligned lists, product
 * names in Produtos and stored configurations in a private list, filling slots 0, 1 and 2 from
 * theoretical components 1, 3 and 5. The view edits a single configuration object, which is
 * replaced by a clone of a slot or of a bus result, with the change handler moved from the old
 * object to the new one each time. That handler checks the edited ranges and sets the Habilitar
 * flags that gate the actions. The read, save and restore commands act on the slot whose product
 * name matches ProdutoSelecionado.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public class ModeloApresentacaoConfiguracaoControladorFluxoIncremental : ModeloApresentacaoControladorLiquidoIdentidade
    {
        /// <summary>
        /// Controller type received in OnRunStarting; it decides whether one, two or three product
        /// slots are created.
        /// </summary>
        private IdentidadeTipoControladorPulverizacao identidade;
        private ICommand _showPopupRestaurar;
        private ICommand _showPopupCalibrar;
        private ICommand _showPopUpObter;
        private ICommand _comandoCalibrarFluxo;
        private ICommand _comandoRestaurar;
        private ICommand _comandoObterReal;
        private ICommand _comandoAlterarReal;
        private bool _realizarRestauracao;
        private bool _habilitarCalibracao;
        private bool _habilitarCalibracaoReal;
        private bool _habilitarReal;
        private bool _habilitarRestaurar;
        private ConfiguracaoControladorFluxoIncremental configuracaoControladorFluxoIncremental;
        /// <summary>
        /// Stored configuration per product, at the same index as its name in Produtos. Save to the
        /// model updates a slot and restore copies a slot back into the editor, so a slot is the
        /// restore point for its product.
        /// </summary>
        private List<ConfiguracaoControladorFluxoIncremental> listConfiguracaoControladorFluxoIncremental = new List<ConfiguracaoControladorFluxoIncremental>();
        /// <summary>
        /// Product names shown for selection. Selection is matched by string against these entries
        /// in order, so if two products share a name the lower index always wins.
        /// </summary>
        public ObservableCollection<string> Produtos { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Starts empty, so the first assignment in OnRunStarting normally differs from it and runs
        /// the slot loading in the setter.
        /// </summary>
        private string _produtoSelecionado = string.Empty;
        /// <summary>
        /// Validity of the Duty range and, below, of the Lpm range. They are tracked separately so
        /// that fixing one range does not re-enable the actions while the other is still invalid.
        /// </summary>
        private bool boolAtivarDuty = true;
        private bool boolAtivarLpm = true;

        public ModeloApresentacaoConfiguracaoControladorFluxoIncremental(Bus bus, MessageDialog messageDialog,
            System.Threading.SynchronizationContext synchronizatonContext, NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
        {
            ConfiguracaoControladorFluxoIncremental = new ConfiguracaoControladorFluxoIncremental();

            // Only these four commands are created here; the ShowPopup commands start null and are
            // assigned from outside, and every call to them uses ?. so a missing popup is skipped.
            ComandoAlterarReal = new SynchronizedCommand(FuncaoSalvarDadosCalibradosReal);
            ComandoObterReal = new SynchronizedCommand(ObterConfiguracaoFluxoIncrementalControladorReal);

            ComandoCalibrarFluxo = new SynchronizedCommand(FuncaoSalvarDadosCalibrados);
            ComandoRestaurar = new SynchronizedCommand(FuncaoRestaurarParametros);
        }

        /// <summary>
        /// Invoked after a restore, like the other ShowPopup properties; as with every setter here,
        /// assigning the current value raises no change notification.
        /// </summary>
        public ICommand ShowPopupRestaurar
        {
            get => _showPopupRestaurar;
            set
            {
                if (Equals(_showPopupRestaurar, value))
                {
                    return;
                }

                _showPopupRestaurar = value;
                OnPropertyChanged(nameof(ShowPopupRestaurar));
            }
        }

        public ICommand ShowPopupCalibrar
        {
            get => _showPopupCalibrar;
            set
            {
                if (Equals(_showPopupCalibrar, value))
                {
                    return;
                }

                _showPopupCalibrar = value;
                OnPropertyChanged(nameof(ShowPopupCalibrar));
            }
        }

        public ICommand ShowPopUpObter
        {
            get => _showPopUpObter;
            set
            {
                if (Equals(_showPopUpObter, value))
                {
                    return;
                }
                _showPopUpObter = value;
                OnPropertyChanged(nameof(ShowPopUpObter));
            }
        }

        public ICommand ComandoCalibrarFluxo
        {
            get => _comandoCalibrarFluxo;
            set
            {
                if (Equals(_comandoCalibrarFluxo, value))
                {
                    return;
                }

                _comandoCalibrarFluxo = value;
                OnPropertyChanged(nameof(ComandoCalibrarFluxo));
            }
        }

        public ICommand ComandoRestaurar
        {
            get => _comandoRestaurar;
            set
            {
                if (Equals(_comandoRestaurar, value))
                {
                    return;
                }

                _comandoRestaurar = value;
                OnPropertyChanged(nameof(ComandoRestaurar));
            }
        }

        public ICommand ComandoObterReal
        {
            get => _comandoObterReal;
            set
            {
                if (Equals(_comandoObterReal, value))
                {
                    return;
                }

                _comandoObterReal = value;
                OnPropertyChanged(nameof(ComandoObterReal));
            }
        }

        public ICommand ComandoAlterarReal
        {
            get => _comandoAlterarReal;
            set
            {
                if (Equals(_comandoAlterarReal, value))
                {
                    return;
                }

                _comandoAlterarReal = value;
                OnPropertyChanged(nameof(ComandoAlterarReal));
            }
        }

        /// <summary>
        /// Public and settable from outside; FuncaoRestaurarParametros does nothing unless this is
        /// true when the restore command runs.
        /// </summary>
        public bool RealizarRestauracao
        {
            get => _realizarRestauracao;
            set
            {
                if (_realizarRestauracao == value)
                {
                    return;
                }

                _realizarRestauracao = value;
                OnPropertyChanged(nameof(RealizarRestauracao));
            }
        }

        /// <summary>
        /// The Habilitar flags have private setters because they are derived state, changed only by
        /// the load, save, restore, selection and validation steps of this class.
        /// </summary>
        public bool HabilitarCalibracao
        {
            get => _habilitarCalibracao;
            private set
            {
                if (_habilitarCalibracao == value)
                {
                    return;
                }

                _habilitarCalibracao = value;
                OnPropertyChanged(nameof(HabilitarCalibracao));
            }
        }

        public bool HabilitarCalibracaoReal
        {
            get => _habilitarCalibracaoReal;
            private set
            {
                if (_habilitarCalibracaoReal == value)
                {
                    return;
                }

                _habilitarCalibracaoReal = value;
                OnPropertyChanged(nameof(HabilitarCalibracaoReal));
            }
        }

        public bool HabilitarReal
        {
            get => _habilitarReal;
            private set
            {
                if (_habilitarReal == value)
                {
                    return;
                }

                _habilitarReal = value;
                OnPropertyChanged(nameof(HabilitarReal));
            }
        }

        public bool HabilitarRestaurar
        {
            get => _habilitarRestaurar;
            private set
            {
                if (_habilitarRestaurar == value)
                {
                    return;
                }

                _habilitarRestaurar = value;
                OnPropertyChanged(nameof(HabilitarRestaurar));
            }
        }
        #region PropriedadesTela
        public string ProdutoSelecionado
        {
            get => _produtoSelecionado;
            set
            {
                // Ordinal comparison, so a value differing only in case counts as a new selection
                // and reloads the editor.
                if (string.Equals(_produtoSelecionado, value, StringComparison.Ordinal))
                    return;

                _produtoSelecionado = value;

                // Aqui faz o de/para entre produto e coleção temporária

                OnProdutoSelecionadoChanged();

                OnPropertyChanged(nameof(ProdutoSelecionado));
            }
        }

        /// <summary>
        /// The object the view edits. Code that replaces it must move
        /// ConfiguracaoControladorFluxoIncremental_PropertyChanged from the old instance to the new
        /// one, as every replacement in this class does, or edits would stop being validated.
        /// </summary>
        public ConfiguracaoControladorFluxoIncremental ConfiguracaoControladorFluxoIncremental
        {
            get => configuracaoControladorFluxoIncremental;
            set
            {
                if (Equals(configuracaoControladorFluxoIncremental, value))
                {
                    return;
                }

                configuracaoControladorFluxoIncremental = value;
                OnPropertyChanged(nameof(ConfiguracaoControladorFluxoIncremental));
            }
        }
        #endregion //PropriedadesTela
        #region Metodos
        protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
        {
            await base.OnRunStarting(input);
            // Every later step reads ModeloControlador, so a null model stops the run here instead
            // of failing partway through filling the lists.
            Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

            // Both lists are cleared first so a repeated run does not append a second set of
            // products and slots; after this each list holds exactly one entry for product 1.
            Produtos.Clear();
            Produtos.Add(ModeloControlador.Parametros.NomeProdutoP1 ?? StringsLiquido.Produto1);

            listConfiguracaoControladorFluxoIncremental.Clear();
            listConfiguracaoControladorFluxoIncremental.Add(new ConfiguracaoControladorFluxoIncremental());

            // Each call also replaces the edited object with the configuration just read. The last
            // call therefore leaves the editor on the highest product, until the
            // ProdutoSelecionado assignment below loads slot 0.
            await ObterConfiguracaoFluxoIncrementalControlador(identidadeComponenteTeorico: this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.Identidade);

            identidade = input;
            // Two separate switches add slots: DoIs and COP_EMB add product 2 from component 3,
            // while TreS and COP_MEL add products 2 and 3 from components 3 and 5. Any other type
            // keeps the single product.
            switch (identidade)
            {
                case IdentidadeTipoControladorPulverizacao.DoIs:
                case IdentidadeTipoControladorPulverizacao.COP_EMB:
                    Produtos.Add(ModeloControlador.Parametros.NomeProdutoP2 ?? StringsLiquido.Produto2);
                    listConfiguracaoControladorFluxoIncremental.Add(new ConfiguracaoControladorFluxoIncremental());
                    await ObterConfiguracaoFluxoIncrementalControlador(identidadeComponenteTeorico: ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade, index: 1);
                    break;
            }

            switch (identidade)
            {
                case IdentidadeTipoControladorPulverizacao.TreS:
                case IdentidadeTipoControladorPulverizacao.COP_MEL:
                    Produtos.Add(ModeloControlador.Parametros.NomeProdutoP2 ?? StringsLiquido.Produto2);
                    Produtos.Add(ModeloControlador.Parametros.NomeProdutoP3 ?? StringsLiquido.Produto3);
                    listConfiguracaoControladorFluxoIncremental.Add(new ConfiguracaoControladorFluxoIncremental());
                    listConfiguracaoControladorFluxoIncremental.Add(new ConfiguracaoControladorFluxoIncremental());
                    await ObterConfiguracaoFluxoIncrementalControlador(identidadeComponenteTeorico: ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade, index: 1);
                    await ObterConfiguracaoFluxoIncrementalControlador(identidadeComponenteTeorico: ModeloControlador.DispositivoControlando.ComponenteTeorico5.Identidade, index: 2);
                    break;
            }
            // The setter loads a clone of slot 0 into the editor only when this name differs from
            // the current selection, because an equal value returns before
            // OnProdutoSelecionadoChanged.
            ProdutoSelecionado = ModeloControlador.Parametros.NomeProdutoP1 ?? StringsLiquido.Produto1;
            // Start state: only reading from the electronics is allowed until something is read or
            // edited.
            HabilitarCalibracao = false;
            HabilitarCalibracaoReal = false;
            HabilitarReal = true;
            HabilitarRestaurar = false;
        }

        protected override Task OnRunFinishing()
        {
            // Detaches the validation handler from the object still bound, so later changes to it
            // no longer touch this model's flags.
            ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
            return base.OnRunFinishing();
        }

        /// <summary>
        /// This reads the saved model configuration for one component into the list slot given by
        /// index, which defaults to product 1. The slot must already exist. On failure, both the
        /// slot and the edited object stay unchanged and the failure is reported.
        /// </summary>
        private async Task ObterConfiguracaoFluxoIncrementalControlador(IdentidadeComponenteTeorico identidadeComponenteTeorico, int index = 0)
        {
            // Asks the bus for the stored configuration of the given theoretical component on the
            // current device session.
            Result<ControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico> result = await Bus.Send(new ObterControladorFluxoIncrementalTeorico(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponenteTeorico));

            if (result.TryGetValue(out ControladorFluxoIncrementalTeorico valor, out AvisosControladorFluxoIncrementalTeorico avisos))
            {
                // Unsubscribe before replacing, so the previous object stops driving the flags
                // once it leaves the editor.
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                this.ConfiguracaoControladorFluxoIncremental = valor.Configuracao.Clone();
                // The slot and the editor each get their own Clone result rather than one shared
                // reference. Restore then compares them with ReferenceEquals and copies from the
                // slot.
                listConfiguracaoControladorFluxoIncremental[index] = valor.Configuracao.Clone();
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                HabilitarCalibracao = false;
                HabilitarCalibracaoReal = false;
                HabilitarReal = true;
            }
            else
            {
                await MessageDialog.ShowAsync(avisos.ToString(), StringsLiquido.ErroObtendoConfiguracao, EventLevel.Error);
            }
        }

        private async Task ObterConfiguracaoFluxoIncrementalControladorReal()
        {
            // Produtos must hold at least one name, which OnRunStarting ensures, or the index
            // throws. The Count guards on the later branches keep single- and two-product setups
            // from indexing past the end.
            if (ProdutoSelecionado == Produtos[0])
            {
                // With no electronics component linked to this product the read ends silently,
                // with no message and no change of flags.
                if (ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente.IsNull()) return;
                Result<ControladorFluxoIncremental, AvisosControladorFluxoIncremental> result = await Bus.Send(new ObterControladorFluxoIncremental(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, false, false));
                if (result.TryGetValue(out ControladorFluxoIncremental valor,
                    out AvisosControladorFluxoIncremental avisos))
                {
                    // Only the editor is replaced, not the slot, so restore still returns to the
                    // stored model values rather than to what was read from the electronics.
                    this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                    this.ConfiguracaoControladorFluxoIncremental = valor.Configuracao.Clone();
                    this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                    // After a successful read both saves become available and a second read is
                    // disabled until a save, restore or product switch sets HabilitarReal again.
                    HabilitarCalibracao = true;
                    HabilitarCalibracaoReal = true;
                    HabilitarReal = false;
                    ShowPopUpObter?.Execute(null);
                }
                else
                {
                    await MessageDialog.ShowAsync(result.ToString(),
                        "Erro - Obter dados da Eletrônica", EventLevel.Error);
                }
            }
            else if (Produtos.Count > 1 && ProdutoSelecionado == Produtos[1])
            {
                // Same read as the first branch for product 2, using component 3.
                if (ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente.IsNull()) return;

                Result<ControladorFluxoIncremental, AvisosControladorFluxoIncremental> result = await Bus.Send(new ObterControladorFluxoIncremental(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente,false, false));
                if (result.TryGetValue(out ControladorFluxoIncremental valor,
                    out AvisosControladorFluxoIncremental avisos))
                {
                    this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                    this.ConfiguracaoControladorFluxoIncremental = valor.Configuracao.Clone();
                    this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                    HabilitarCalibracao = true;
                    HabilitarCalibracaoReal = true;
                    HabilitarReal = false;
                    ShowPopUpObter?.Execute(null);
                }
                else
                {
                    await MessageDialog.ShowAsync(result.ToString(),
                        "Erro - Obter dados da Eletrônica", EventLevel.Error);
                }
            }
            else if (Produtos.Count > 2 && ProdutoSelecionado == Produtos[2])
            {
                // Same read for product 3, using component 5. If the selected name matches no
                // product, none of the branches run and nothing is read.
                if (ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente.IsNull()) return;

                Result<ControladorFluxoIncremental, AvisosControladorFluxoIncremental> result = await Bus.Send(new ObterControladorFluxoIncremental(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente,false, false));
                if (result.TryGetValue(out ControladorFluxoIncremental valor,
                    out AvisosControladorFluxoIncremental avisos))
                {
                    this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                    this.ConfiguracaoControladorFluxoIncremental = valor.Configuracao.Clone();
                    this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                    HabilitarCalibracao = true;
                    HabilitarCalibracaoReal = true;
                    HabilitarReal = false;
                    ShowPopUpObter?.Execute(null);
                }
                else
                {
                    await MessageDialog.ShowAsync(result.ToString(),
                        "Erro - Obter dados da Eletrônica", EventLevel.Error);
                }
            }
        }

        private async Task FuncaoSalvarDadosCalibrados()
        {
            // The guard here tests Identidade against null, unlike the electronics methods, which
            // test IdentidadeComponente with IsNull. A product without a theoretical component is
            // skipped without a message.
            if (ProdutoSelecionado == Produtos[0] && ModeloControlador.DispositivoControlando.ComponenteTeorico1.Identidade != null)
            {
                // Sends the edited object itself, not a clone, as the new stored configuration of
                // component 1.
                AvisosControladorFluxoIncrementalTeorico avisos = await Bus.Send(new ConfigurarControladorFluxoIncrementalTeorico(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.Identidade, this.ConfiguracaoControladorFluxoIncremental));
                if (avisos == AvisosControladorFluxoIncrementalTeorico.Nenhum)
                {
                    // Stores a clone of what was saved, making it the new restore point for
                    // product 1. The editor keeps its own instance, so later edits do not change
                    // the slot.
                    listConfiguracaoControladorFluxoIncremental[0] = ConfiguracaoControladorFluxoIncremental.Clone();
                    // HabilitarCalibracaoReal is left as it was, so the values just saved to the
                    // model can still be written to the electronics.
                    HabilitarCalibracao = false;
                    HabilitarReal = true;
                    HabilitarRestaurar = false;
                    ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    // On any warning other than Nenhum the slot and all flags stay unchanged, so
                    // the user can retry the save.
                    await MessageDialog.ShowAsync(avisos.ToString(), "Erro - Salvar Calibracao", EventLevel.Error);
                }
            }
            else if (Produtos.Count > 1 && ProdutoSelecionado == Produtos[1] && ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade != null)
            {
                // Same save for product 2, using component 3 and slot 1.
                AvisosControladorFluxoIncrementalTeorico avisos = await Bus.Send(new ConfigurarControladorFluxoIncrementalTeorico(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade, this.ConfiguracaoControladorFluxoIncremental));
                if (avisos == AvisosControladorFluxoIncrementalTeorico.Nenhum)
                {
                    listConfiguracaoControladorFluxoIncremental[1] = ConfiguracaoControladorFluxoIncremental.Clone();
                    HabilitarCalibracao = false;
                    HabilitarReal = true;
                    HabilitarRestaurar = false;
                    ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    await MessageDialog.ShowAsync(avisos.ToString(), "Erro - Salvar Calibracao", EventLevel.Error);
                }
            }
            else if (Produtos.Count > 2 && ProdutoSelecionado == Produtos[2] && ModeloControlador.DispositivoControlando.ComponenteTeorico5.Identidade != null)
            {
                // Same save for product 3, using component 5 and slot 2.
                AvisosControladorFluxoIncrementalTeorico avisos = await Bus.Send(new ConfigurarControladorFluxoIncrementalTeorico(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.Identidade, this.ConfiguracaoControladorFluxoIncremental));
                if (avisos == AvisosControladorFluxoIncrementalTeorico.Nenhum)
                {
                    listConfiguracaoControladorFluxoIncremental[2] = ConfiguracaoControladorFluxoIncremental.Clone();
                    HabilitarCalibracao = false;
                    HabilitarReal = true;
                    HabilitarRestaurar = false;
                    ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    await MessageDialog.ShowAsync(avisos.ToString(), "Erro - Salvar Calibracao", EventLevel.Error);
                }
            }
        }

        /// <summary>
        /// Writes the edited configuration to the electronics component of the selected product.
        /// Unlike the model save, it never updates the stored slot, so restore ignores what was
        /// written here.
        /// </summary>
        private async Task FuncaoSalvarDadosCalibradosReal()
        {
            if (ProdutoSelecionado == Produtos[0])
            {
                if (ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente.IsNull()) return;

                AvisosControladorFluxoIncremental avisos = await Bus.Send(new ConfigurarControladorFluxoIncremental(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, ConfiguracaoControladorFluxoIncremental));
                if (avisos == AvisosControladorFluxoIncremental.Nenhum)
                {
                    // Only the write-to-electronics flag is cleared on success. Model save,
                    // restore and read keep the states they had.
                    HabilitarCalibracaoReal = false;
                    ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    // A failed write leaves the action enabled so it can be retried after the
                    // error message is closed.
                    HabilitarCalibracaoReal = true;
                    await MessageDialog.ShowAsync(avisos.ToString(), "Erro - Salvar Eletronica", EventLevel.Error);
                }
            }
            else if (Produtos.Count > 1 && ProdutoSelecionado == Produtos[1])
            {
                // Same write for product 2, using component 3.
                if (ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente.IsNull()) return;
                AvisosControladorFluxoIncremental avisos = await Bus.Send(new ConfigurarControladorFluxoIncremental(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente, this.ConfiguracaoControladorFluxoIncremental));
                if (avisos == AvisosControladorFluxoIncremental.Nenhum)
                {
                    HabilitarCalibracaoReal = false;
                    ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    HabilitarCalibracaoReal = true;
                    await MessageDialog.ShowAsync(avisos.ToString(), "Erro - Salvar Eletronica", EventLevel.Error);
                }
            }
            else if (Produtos.Count > 2 && ProdutoSelecionado == Produtos[2])
            {
                // Same write for product 3, using component 5.
                if (ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente.IsNull()) return;
                AvisosControladorFluxoIncremental avisos = await Bus.Send(new ConfigurarControladorFluxoIncremental(ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente, this.ConfiguracaoControladorFluxoIncremental));
                if (avisos == AvisosControladorFluxoIncremental.Nenhum)
                {
                    HabilitarCalibracaoReal = false;
                    ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    HabilitarCalibracaoReal = true;
                    await MessageDialog.ShowAsync(avisos.ToString(), "Erro - Salvar Eletronica", EventLevel.Error);
                }
            }
        }

        /// <summary>
        /// Runs synchronously and returns a completed task so it fits the command's task-returning
        /// delegate.
        /// </summary>
        private Task FuncaoRestaurarParametros()
        {
            if (ProdutoSelecionado == Produtos[0])
            {
                // Restore only happens when RealizarRestauracao was set beforehand; otherwise the
                // command does nothing.
                if (RealizarRestauracao)
                {
                    // The editor normally holds its own clone, so this check passes. It blocks the
                    // copy only when the editor and the slot are the same instance.
                    if (!ReferenceEquals(listConfiguracaoControladorFluxoIncremental[0], ConfiguracaoControladorFluxoIncremental))
                    {
                        this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                        // Loads a fresh clone of the stored values and resets the flags to the
                        // start state: only reading from the electronics is enabled.
                        this.ConfiguracaoControladorFluxoIncremental = listConfiguracaoControladorFluxoIncremental[0].Clone();
                        this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                        this.HabilitarCalibracao = false;
                        this.HabilitarCalibracaoReal = false;
                        HabilitarReal = true;
                        HabilitarRestaurar = false;
                    }
                }
            }
            else if (Produtos.Count > 1 && ProdutoSelecionado == Produtos[1])
            {
                if (RealizarRestauracao)
                {
                    // Same restore for product 2 from slot 1.
                    if (!ReferenceEquals(listConfiguracaoControladorFluxoIncremental[1], ConfiguracaoControladorFluxoIncremental))
                    {
                        this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                        this.ConfiguracaoControladorFluxoIncremental = listConfiguracaoControladorFluxoIncremental[1].Clone();
                        this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                        this.HabilitarCalibracao = false;
                        this.HabilitarCalibracaoReal = false;
                        HabilitarReal = true;
                        HabilitarRestaurar = false;
                    }
                }
            }
            else if (Produtos.Count > 2 && ProdutoSelecionado == Produtos[2])
            {
                if (RealizarRestauracao)
                {
                    // Same restore for product 3 from slot 2.
                    if (!ReferenceEquals(listConfiguracaoControladorFluxoIncremental[2], ConfiguracaoControladorFluxoIncremental))
                    {
                        this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                        this.ConfiguracaoControladorFluxoIncremental = listConfiguracaoControladorFluxoIncremental[2].Clone();
                        this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                        this.HabilitarCalibracao = false;
                        this.HabilitarCalibracaoReal = false;
                        HabilitarReal = true;
                        HabilitarRestaurar = false;
                    }
                }
            }
            return Task.CompletedTask;
        }

        /// <summary>
        /// Validates every edit and sets the Habilitar flags. Changes to properties other than the
        /// four range limits skip the range checks and only apply the combined result of the two
        /// validity flags below.
        /// </summary>
        private void ConfiguracaoControladorFluxoIncremental_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ConfiguracaoControladorFluxoIncremental.LpmSetPointMin) || e.PropertyName == nameof(ConfiguracaoControladorFluxoIncremental.LpmSetPointMax))
            {
                // A range is invalid when either limit is negative or the minimum is above the
                // maximum. For example, min 5 and max 3 clears boolAtivarLpm and disables the
                // saves and restore. Because of the early return, HabilitarReal keeps its previous
                // value in that case.
                if (ConfiguracaoControladorFluxoIncremental?.LpmSetPointMin < 0 || ConfiguracaoControladorFluxoIncremental?.LpmSetPointMax < 0 || ConfiguracaoControladorFluxoIncremental?.LpmSetPointMin > ConfiguracaoControladorFluxoIncremental?.LpmSetPointMax)
                {
                    boolAtivarLpm = false;
                    HabilitarCalibracao = false;
                    HabilitarCalibracaoReal = false;
                    HabilitarRestaurar = false;
                    return;
                }
                // Raising the maximum to 8 with min 5 makes the range valid again. It falls
                // through to the combined check, which re-enables the actions only if the Duty
                // range is also valid.
                boolAtivarLpm = true;
            }
            else if (e.PropertyName == nameof(ConfiguracaoControladorFluxoIncremental.DutyMin) || e.PropertyName == nameof(ConfiguracaoControladorFluxoIncremental.DutyMax))
            {
                // Same rule for the duty limits: a negative limit or DutyMin above DutyMax clears
                // boolAtivarDuty.
                if (ConfiguracaoControladorFluxoIncremental?.DutyMin < 0 || ConfiguracaoControladorFluxoIncremental?.DutyMax < 0 || ConfiguracaoControladorFluxoIncremental?.DutyMin > ConfiguracaoControladorFluxoIncremental?.DutyMax)
                {
                    boolAtivarDuty = false;
                    HabilitarCalibracao = false;
                    HabilitarCalibracaoReal = false;
                    HabilitarRestaurar = false;
                    return;
                }
                boolAtivarDuty = true;
            }
            // Any edit that leaves both ranges valid enables the saves and restore, including
            // edits to unrelated properties.
            if (boolAtivarLpm && boolAtivarDuty)
            {
                HabilitarCalibracao = true;
                HabilitarCalibracaoReal = true;
                HabilitarRestaurar = true;
            }
            else
            {
                HabilitarCalibracao = false;
                HabilitarCalibracaoReal = false;
                HabilitarRestaurar = false;
            }
            // Any edit that reaches this point disables reading from the electronics, so unsaved
            // edits are not overwritten by a read.
            HabilitarReal = false;
        }

        /// <summary>
        /// Loads a clone of the slot at the selected name's position into the editor, moving the
        /// validation handler to it. Produtos must be non-empty here, because the first comparison
        /// indexes Produtos[0].
        /// </summary>
        private void OnProdutoSelecionadoChanged()
        {
            if (ProdutoSelecionado == Produtos[0])
            {
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                ConfiguracaoControladorFluxoIncremental = listConfiguracaoControladorFluxoIncremental[0].Clone();
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
            }
            else if (Produtos.Count > 1 && ProdutoSelecionado == Produtos[1])
            {
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                ConfiguracaoControladorFluxoIncremental = listConfiguracaoControladorFluxoIncremental[1].Clone();
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
            }
            else if (Produtos.Count > 2 && ProdutoSelecionado == Produtos[2])
            {
                // If the name matches none of the products, the editor is left unchanged and only
                // the flags below are reset.
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged -= ConfiguracaoControladorFluxoIncremental_PropertyChanged;
                ConfiguracaoControladorFluxoIncremental = listConfiguracaoControladorFluxoIncremental[2].Clone();
                this.ConfiguracaoControladorFluxoIncremental.PropertyChanged += ConfiguracaoControladorFluxoIncremental_PropertyChanged;
            }
            // After a switch, only reading from the electronics is enabled. The validity flags
            // start again from the new product's stored values, so an invalid edit of the previous
            // product does not keep its actions disabled.
            boolAtivarLpm = true;
            boolAtivarDuty = true;
            HabilitarCalibracao = false;
            HabilitarCalibracaoReal = false;
            HabilitarReal = true;
        }
        #endregion //Metodos
    }
}
