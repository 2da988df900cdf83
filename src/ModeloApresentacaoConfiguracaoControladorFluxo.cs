/*
 * Drives a settings screen for the flow controller of one to three liquid products. On run start
 * it fills Produtos with the product names. It then reads each product's stored configuration
 * through the Bus into a per-product snapshot list and shows the first product. The five nullable
 * screen fields are copied from the ConfiguracaoControladorFluxo being edited, and every change to
 * them re-runs HabilitarBotoes, which turns the enable flags on or off. Commands save the fields
 * to the stored configuration, read or write the electronics' configuration, or restore the
 * snapshot. Each command picks its component by matching ProdutoSelecionado against Produtos by
 * index: 0 uses ComponenteTeorico1, 1 uses ComponenteTeorico3 and 2 uses ComponenteTeorico5.
 */
#define TRACE

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Mathematics.Model.Dimensions;
using Solribex.Presentation.View;
using Solribex.Validation;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public class ModeloApresentacaoConfiguracaoControladorFluxo : ModeloApresentacaoControladorLiquidoIdentidade
    {
        #region Variaveis

        /// <summary>
        /// The controller type given to OnRunStarting; its value decides how many products and
        /// snapshot slots are created.
        /// </summary>
        private IdentidadeTipoControladorPulverizacao identidade;

        /// <summary>
        /// The three ShowPopup commands are assigned from outside this class and run after a
        /// successful operation; when one is null, no popup is shown.
        /// </summary>
        private ICommand showPopupRestaurar;

        private ICommand showPopupCalibrar;

        private ICommand showPopupObter;

        /// <summary>
        /// The four command fields are created in the constructor and each wraps one private method
        /// of this class.
        /// </summary>
        private ICommand comandoCalibrarFluxo;

        private ICommand comandoRestaurar;

        private ICommand comandoObterReal;

        private ICommand comandoAlterarReal;

        /// <summary>
        /// Gate for FuncaoRestaurarParametros: while false, a restore request changes nothing.
        /// </summary>
        private bool realizarRestauracao;

        private bool habilitarCalibracao;

        private bool habilitarCalibracaoReal;

        private bool habilitarReal;

        private bool habilitarRestaurar;

        /// <summary>
        /// The five screen fields below hold the values being edited; CopiarCamposParaConfiguracao
        /// moves them into ConfiguracaoControladorFluxo before any save.
        /// </summary>
        private float? zonaMorta;

        private float? potencialInicial;

        private float? potenciaMinimo;

        private float? potenciaMaximo;

        private float? incrementalInicial;

        /// <summary>
        /// Configuration currently shown and edited. ConfiguracaoControladorFluxo_PropertyChanged
        /// is attached only to the current instance, so every replacement detaches from the old
        /// object and attaches to the new one.
        /// </summary>
        private ConfiguracaoControladorFluxo configuracaoControladorFluxo;

        /// <summary>
        /// One snapshot per product, in the same order as Produtos. Restore and product switching
        /// copy from here, and a successful stored save writes back here.
        /// </summary>
        private List<ConfiguracaoControladorFluxo> listConfiguracaoControladorFluxo = new List<ConfiguracaoControladorFluxo>();

        /// <summary>
        /// Product display names in slot order; ProdutoSelecionado is compared against these
        /// entries to choose slot 0, 1 or 2.
        /// </summary>
        public ObservableCollection<string> Produtos { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Starts empty, so the first name assigned in OnRunStarting always differs from it and
        /// triggers OnProdutoSelecionadoChanged.
        /// </summary>
        private string produtoSelecionado = string.Empty;

        /// <summary>
        /// Both flags must be true for the calibrate and restore actions to be enabled; the min/max
        /// checks set boolAtivarDuty.
        /// </summary>
        private bool boolAtivarDuty = true;

        private bool boolAtivarLpm = true;

        #endregion Variaveis

        public ModeloApresentacaoConfiguracaoControladorFluxo(
                            Bus bus,
                            MessageDialog messageDialog,
                            SynchronizationContext synchronizatonContext,
                            NavigationController navigationController)
                    : base(
                            bus,
                            messageDialog,
                            synchronizatonContext,
                            navigationController)
        {
            // A non-null configuration must exist before the first load, because each replacement
            // first removes the handler from the current instance.
            ConfiguracaoControladorFluxo = new();
            ComandoAlterarReal = new SynchronizedCommand(FuncaoSalvarDadosCalibradosReal);

            ComandoObterReal = new SynchronizedCommand(ObterConfiguracaoFluxoControladorReal);

            ComandoCalibrarFluxo = new SynchronizedCommand(FuncaoSalvarDadosCalibrados);

            this.ComandoRestaurar = new SynchronizedCommand(FuncaoRestaurarParametros);
        }

        /// <summary>
        /// Every property setter in this class returns early when the value is equal, so the screen
        /// is not notified about unchanged values.
        /// </summary>
        public ICommand ShowPopupRestaurar
        {
            get
            {
                return showPopupRestaurar;
            }

            set
            {
                if (Equals(showPopupRestaurar, value))
                {
                    return;
                }

                showPopupRestaurar = value;
                OnPropertyChanged(nameof(ShowPopupRestaurar));
            }
        }

        public ICommand ShowPopupCalibrar
        {
            get
            {
                return showPopupCalibrar;
            }

            set
            {
                if (Equals(showPopupCalibrar, value))
                {
                    return;
                }

                showPopupCalibrar = value;
                OnPropertyChanged(nameof(ShowPopupCalibrar));
            }
        }

        public ICommand ShowPopUpObter
        {
            get
            {
                return showPopupObter;
            }

            set
            {
                if (Equals(showPopupObter, value))
                {
                    return;
                }

                showPopupObter = value;
                OnPropertyChanged(nameof(ShowPopUpObter));
            }
        }

        public ICommand ComandoCalibrarFluxo
        {
            get
            {
                return comandoCalibrarFluxo;
            }

            set
            {
                if (Equals(comandoCalibrarFluxo, value))
                {
                    return;
                }

                comandoCalibrarFluxo = value;
                OnPropertyChanged(nameof(ComandoCalibrarFluxo));
            }
        }

        public ICommand ComandoRestaurar
        {
            get
            {
                return comandoRestaurar;
            }

            set
            {
                if (Equals(comandoRestaurar, value))
                {
                    return;
                }

                comandoRestaurar = value;
                OnPropertyChanged(nameof(ComandoRestaurar));
            }
        }

        public ICommand ComandoObterReal
        {
            get
            {
                return comandoObterReal;
            }

            set
            {
                if (Equals(comandoObterReal, value))
                {
                    return;
                }

                comandoObterReal = value;
                OnPropertyChanged(nameof(ComandoObterReal));
            }
        }

        public ICommand ComandoAlterarReal
        {
            get
            {
                return comandoAlterarReal;
            }

            set
            {
                if (Equals(comandoAlterarReal, value))
                {
                    return;
                }

                comandoAlterarReal = value;
                OnPropertyChanged(nameof(ComandoAlterarReal));
            }
        }

        /// <summary>
        /// Publicly settable, unlike the four Habilitar flags, so code outside this class decides
        /// whether a restore goes ahead.
        /// </summary>
        public bool RealizarRestauracao
        {
            get
            {
                return realizarRestauracao;
            }

            set
            {
                if (realizarRestauracao == value)
                {
                    return;
                }

                realizarRestauracao = value;
                OnPropertyChanged(nameof(RealizarRestauracao));
            }
        }

        /// <summary>
        /// The Habilitar flags have private setters; only the loading, saving, restore and
        /// validation code of this class changes them.
        /// </summary>
        public bool HabilitarCalibracao
        {
            get
            {
                return habilitarCalibracao;
            }

            private set
            {
                if (habilitarCalibracao == value)
                {
                    return;
                }

                habilitarCalibracao = value;
                OnPropertyChanged(nameof(HabilitarCalibracao));
            }
        }

        public bool HabilitarCalibracaoReal
        {
            get
            {
                return habilitarCalibracaoReal;
            }

            private set
            {
                if (habilitarCalibracaoReal == value)
                {
                    return;
                }

                habilitarCalibracaoReal = value;
                OnPropertyChanged(nameof(HabilitarCalibracaoReal));
            }
        }

        public bool HabilitarReal
        {
            get
            {
                return habilitarReal;
            }

            private set
            {
                if (habilitarReal == value)
                {
                    return;
                }

                habilitarReal = value;
                OnPropertyChanged(nameof(HabilitarReal));
            }
        }

        public bool HabilitarRestaurar
        {
            get
            {
                return habilitarRestaurar;
            }

            private set
            {
                if (habilitarRestaurar == value)
                {
                    return;
                }

                habilitarRestaurar = value;
                OnPropertyChanged(nameof(HabilitarRestaurar));
            }
        }

        /// <summary>
        /// Each of the five field setters runs its change hook before raising the notification. The
        /// hook re-evaluates the enable flags, so assigning a field can re-enable calibration.
        /// Equals on two nulls is true, so null to null does nothing.
        /// </summary>
        public float? ZonaMorta
        {
            get
            {
                return zonaMorta;
            }

            set
            {
                if (Equals(zonaMorta, value))
                {
                    return;
                }

                zonaMorta = value;
                OnZonaMortaChanged();
                OnPropertyChanged(nameof(ZonaMorta));
            }
        }

        public float? PotencialInicial
        {
            get
            {
                return this.potencialInicial;
            }

            set
            {
                if (Equals(this.potencialInicial, value))
                {
                    return;
                }

                this.potencialInicial = value;
                this.OnPotencialInicialChanged();
                OnPropertyChanged(nameof(PotencialInicial));
            }
        }

        public float? PotenciaMinimo
        {
            get
            {
                return this.potenciaMinimo;
            }

            set
            {
                if (Equals(this.potenciaMinimo, value))
                {
                    return;
                }

                this.potenciaMinimo = value;
                this.OnPotenciaMinimoChanged();
                OnPropertyChanged(nameof(PotenciaMinimo));
            }
        }

        public float? PotenciaMaximo
        {
            get
            {
                return potenciaMaximo;
            }

            set
            {
                if (Equals(potenciaMaximo, value))
                {
                    return;
                }

                potenciaMaximo = value;
                OnPotenciaMaximoChanged();
                OnPropertyChanged(nameof(PotenciaMaximo));
            }
        }

        public float? IncrementalInicial
        {
            get
            {
                return incrementalInicial;
            }

            set
            {
                if (Equals(incrementalInicial, value))
                {
                    return;
                }

                incrementalInicial = value;
                OnIncrementalInicialChanged();
                OnPropertyChanged(nameof(IncrementalInicial));
            }
        }

        /// <summary>
        /// Gets or sets the produto selecionado.
        /// </summary>
        /// <value>The produto selecionado.</value>
        public string ProdutoSelecionado
        {
            get
            {
                return this.produtoSelecionado;
            }

            set
            {
                // Ordinal comparison, so names that differ only in case count as a change. A
                // change reloads that product's snapshot into the screen.
                if (string.Equals(this.produtoSelecionado, value, StringComparison.Ordinal))
                {
                    return;
                }

                this.produtoSelecionado = value;
                this.OnProdutoSelecionadoChanged();
                this.OnPropertyChanged(nameof(this.ProdutoSelecionado));
            }
        }

        /// <summary>
        /// The setter only raises the notification. Attaching and detaching
        /// ConfiguracaoControladorFluxo_PropertyChanged is done by each caller around the
        /// assignment.
        /// </summary>
        public ConfiguracaoControladorFluxo ConfiguracaoControladorFluxo
        {
            get
            {
                return this.configuracaoControladorFluxo;
            }

            set
            {
                if (Equals(configuracaoControladorFluxo, value))
                {
                    return;
                }

                this.configuracaoControladorFluxo = value;
                this.OnPropertyChanged(nameof(ConfiguracaoControladorFluxo));
            }
        }

        #region Métodos

        /// <summary>
        /// Rebuilds products and snapshots from scratch on each run. For TRES_PRODUTOS_PRINCIPAIS,
        /// Produtos gets three names and the list gets three slots, and components 3 and 5 are
        /// loaded into slots 1 and 2 if their identities are not null. Any controller type not
        /// listed in the switch gets only product 1.
        /// </summary>
        protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
        {
            await base.OnRunStarting(input);
            // Checked after the base call, because everything below reads ModeloControlador.
            Requires.NotNull(this.ModeloControlador, nameof(this.ModeloControlador));

            ////Preenchendo os produtos dentro das configurações carregadas na Inicialização do controlador
            this.Produtos.Clear();
            // A null product name falls back to the default text for that position; the same rule
            // applies to products 2 and 3.
            this.Produtos.Add(this.ModeloControlador.Parametros.NomeProdutoP1 ?? StringsLiquido.Produto1);

            this.listConfiguracaoControladorFluxo.Clear();
            // The slot must exist before the load, because the loader writes it with the list
            // indexer, which throws on a missing index.
            this.listConfiguracaoControladorFluxo.Add(new ConfiguracaoControladorFluxo());

            // Loads product 1 into slot 0 and makes it the current configuration.
            await this.ObterConfiguracaoFluxoControlador(this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.Identidade);

            // Each assignment goes through a field setter and so runs HabilitarBotoes; the flag
            // reset at the end of the method undoes the buttons it enables.
            this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
            this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
            this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
            this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
            this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;

            this.identidade = input;
            switch (this.identidade)
            {
                case IdentidadeTipoControladorPulverizacao.DOIS_PRODUTOS_PRINCIPAIS:
                case IdentidadeTipoControladorPulverizacao.DOIS_PRODUTOS_PRINCIPAL_MEIO_PASSO_REVERSO:
                    this.Produtos.Add(this.ModeloControlador.Parametros.NomeProdutoP2 ?? StringsLiquido.Produto2);

                    // Slot 1 is added before the load writes index 1. If the component identity is
                    // null, the slot stays a freshly created configuration.
                    this.listConfiguracaoControladorFluxo.Add(new ConfiguracaoControladorFluxo());
                    if (!this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade.IsNull())
                    {
                        // Loading another product also replaces the current configuration. The
                        // selection of product 1 below brings the screen back to slot 0.
                        await this.ObterConfiguracaoFluxoControlador(this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade, 1);
                    }

                    break;
                case IdentidadeTipoControladorPulverizacao.TRES_PRODUTOS_PRINCIPAIS:
                case IdentidadeTipoControladorPulverizacao.TRES_PRODUTOS_PRINCIPAL_MEIO_PASSO_REVERSO:
                    this.Produtos.Add(this.ModeloControlador.Parametros.NomeProdutoP2 ?? StringsLiquido.Produto2);

                    this.Produtos.Add(this.ModeloControlador.Parametros.NomeProdutoP3 ?? StringsLiquido.Produto3);

                    this.listConfiguracaoControladorFluxo.Add(new ConfiguracaoControladorFluxo());
                    this.listConfiguracaoControladorFluxo.Add(new ConfiguracaoControladorFluxo());

                    if (!this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade.IsNull())
                    {
                        await this.ObterConfiguracaoFluxoControlador(this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade, 1);
                    }

                    if (!this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.Identidade.IsNull())
                    {
                        await this.ObterConfiguracaoFluxoControlador(this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.Identidade, 2);
                    }

                    break;
            }

            // On a first run this differs from the empty initial value, so
            // OnProdutoSelecionadoChanged reloads slot 0 into the fields. If the property already
            // holds this name, nothing is reloaded.
            this.ProdutoSelecionado = this.ModeloControlador.Parametros.NomeProdutoP1 ?? StringsLiquido.Produto1;

            // Placed last, after all field setters have run, so the screen opens with only the
            // read-from-electronics action enabled.
            this.HabilitarCalibracao = false;
            this.HabilitarCalibracaoReal = false;
            this.HabilitarReal = true;
            this.HabilitarRestaurar = false;
        }

        protected override Task OnRunFinishing()
        {
            // Detaches from the configuration still current at the end of the run.
            this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
            return base.OnRunFinishing();
        }

        /// <summary>
        /// Reads the stored configuration of one component into slot index, and also makes it the
        /// configuration being edited. A failure is reported and leaves the slot unchanged.
        /// </summary>
        private async Task ObterConfiguracaoFluxoControlador(IdentidadeComponenteTeorico identidadeComponenteTeorico, int index = 0)
        {
            // Asks the Bus for the stored configuration of the given component in the current
            // device session; the result carries either the controller or a warning.
            Result<ControladorFluxoTeorico, AvisosControladorFluxoTeorico> resultado = await this.Bus.Send(new ObterControladorFluxoTeorico(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, identidadeComponenteTeorico));
            if (resultado.TryGetValue(out ControladorFluxoTeorico controladorFluxo, out AvisosControladorFluxoTeorico aviso))
            {
                // Detaching first keeps the replaced instance from calling the handler after it is
                // no longer shown.
                this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                // Two separate clones are made, so later edits to the current configuration never
                // alter the snapshot in the list.
                this.ConfiguracaoControladorFluxo = controladorFluxo.Configuracao.Clone();
                this.listConfiguracaoControladorFluxo[index] = controladorFluxo.Configuracao.Clone();
                this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;
                // A fresh load counts as unedited, so calibration is off and reading from the
                // electronics is on.
                this.HabilitarCalibracao = false;
                this.HabilitarCalibracaoReal = false;
                this.HabilitarReal = true;
            }
            else
            {
                // On failure the slot keeps its previous content, and the current configuration is
                // also unchanged.
                await this.MessageDialog.ShowAsync(aviso.ToString(), StringsLiquido.ErroObtendoConfiguracao, EventLevel.Error, MessageDialogResult.OK);
            }
        }

        /// <summary>
        /// Reads the configuration held by the electronics for the selected product. The request
        /// uses the component's IdentidadeComponente rather than its Identidade, and returns
        /// without any message when that value is null. Only the current configuration changes; the
        /// snapshot list does not, so a restore returns to the stored values.
        /// </summary>
        private async Task ObterConfiguracaoFluxoControladorReal()
        {
            if (this.ProdutoSelecionado == this.Produtos[0])
            {
                if (this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente.IsNull())
                {
                    return;
                }

                // The two false arguments are passed unchanged to ObterControladorFluxo.
                Result<ControladorFluxo, AvisosControladorFluxo> resultado = await this.Bus.Send(new ObterControladorFluxo(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, false, false));
                if (resultado.TryGetValue(out ControladorFluxo controladorFluxo, out AvisosControladorFluxo aviso))
                {
                    this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                    this.ConfiguracaoControladorFluxo = controladorFluxo.Configuracao.Clone();
                    this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;
                    // The flags are set before the fields. The field setters then re-run
                    // HabilitarBotoes, which switches calibration back off if the loaded minimum
                    // exceeds the maximum, or negative values are loaded.
                    this.HabilitarCalibracao = true;
                    this.HabilitarCalibracaoReal = true;
                    this.HabilitarReal = false;

                    this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                    this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                    this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                    this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                    this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                    // The popup runs only after the fields have been filled from the values read.
                    this.ShowPopUpObter?.Execute(null);
                }
                else
                {
                    // The dialog text comes from the whole result's ToString, not from the warning
                    // value.
                    await this.MessageDialog.ShowAsync(resultado.ToString(), "Erro - Obter dados da Eletrônica", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
            else if (this.Produtos.Count > 1 && this.ProdutoSelecionado == this.Produtos[1])
            {
                if (this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente.IsNull())
                {
                    return;
                }

                Result<ControladorFluxo, AvisosControladorFluxo> resultado = await this.Bus.Send(new ObterControladorFluxo(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente, false, false));
                if (resultado.TryGetValue(out ControladorFluxo controladorFluxo, out AvisosControladorFluxo aviso))
                {
                    this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                    this.ConfiguracaoControladorFluxo = controladorFluxo.Configuracao.Clone();
                    this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;
                    this.HabilitarCalibracao = true;
                    this.HabilitarCalibracaoReal = true;
                    this.HabilitarReal = false;

                    this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                    this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                    this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                    this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                    this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                    this.ShowPopUpObter?.Execute(null);
                }
                else
                {
                    await this.MessageDialog.ShowAsync(resultado.ToString(), "Erro - Obter dados da Eletrônica", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
            else if (this.Produtos.Count > 2 && this.ProdutoSelecionado == this.Produtos[2])
            {
                if (this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente.IsNull())
                {
                    return;
                }

                Result<ControladorFluxo, AvisosControladorFluxo> resultado = await this.Bus.Send(new ObterControladorFluxo(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente, false, false));
                if (resultado.TryGetValue(out ControladorFluxo controladorFluxo, out AvisosControladorFluxo aviso))
                {
                    this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                    this.ConfiguracaoControladorFluxo = controladorFluxo.Configuracao.Clone();
                    this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;
                    this.HabilitarCalibracao = true;
                    this.HabilitarCalibracaoReal = true;
                    this.HabilitarReal = false;

                    this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                    this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                    this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                    this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                    this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                    this.ShowPopUpObter?.Execute(null);
                }
                else
                {
                    await this.MessageDialog.ShowAsync(resultado.ToString(), "Erro - Obter dados da Eletrônica", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
        }

        /// <summary>
        /// Writes the edited fields as the stored configuration of the selected product's
        /// component. On success the snapshot slot is updated, so later restores and product
        /// switches return to the saved values. This method checks Identidade against null, while
        /// the electronics methods test IdentidadeComponente with IsNull.
        /// </summary>
        private async Task FuncaoSalvarDadosCalibrados()
        {
            // Done before the branch, so the fields are copied into the configuration even when no
            // branch sends it.
            this.CopiarCamposParaConfiguracao();
            if (this.ProdutoSelecionado == this.Produtos[0] && this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.Identidade != null)
            {
                AvisosControladorFluxoTeorico avisosConfigControladorFluxo = await this.Bus.Send(new ConfigurarControladorFluxoTeorico(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.Identidade, this.ConfiguracaoControladorFluxo));

                if (avisosConfigControladorFluxo == AvisosControladorFluxoTeorico.NENHUM)
                {
                    // Cloned, so further edits to the current configuration do not change the new
                    // snapshot.
                    this.listConfiguracaoControladorFluxo[0] = this.ConfiguracaoControladorFluxo.Clone();
                    // After a save the screen is treated as clean again: no calibrate, no restore,
                    // reading from electronics allowed.
                    this.HabilitarCalibracao = false;
                    this.HabilitarRestaurar = false;
                    this.HabilitarReal = true;
                    this.ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    // On a warning, neither the snapshot nor the enable flags change, so the user
                    // can retry.
                    await this.MessageDialog.ShowAsync(avisosConfigControladorFluxo.ToString(), "Erro - Salvar Calibracao", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
            else if (this.Produtos.Count > 1 && this.ProdutoSelecionado == this.Produtos[1] && this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade != null)
            {
                AvisosControladorFluxoTeorico avisosConfigControladorFluxo = await this.Bus.Send(new ConfigurarControladorFluxoTeorico(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.Identidade, this.ConfiguracaoControladorFluxo));

                if (avisosConfigControladorFluxo == AvisosControladorFluxoTeorico.NENHUM)
                {
                    this.listConfiguracaoControladorFluxo[1] = this.ConfiguracaoControladorFluxo.Clone();
                    this.HabilitarCalibracao = false;
                    this.HabilitarRestaurar = false;
                    this.HabilitarReal = true;
                    this.ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    await this.MessageDialog.ShowAsync(avisosConfigControladorFluxo.ToString(), "Erro - Salvar Calibracao", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
            else if (this.Produtos.Count > 2 && this.ProdutoSelecionado == this.Produtos[2] && this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.Identidade != null)
            {
                AvisosControladorFluxoTeorico avisosConfigControladorFluxo = await this.Bus.Send(new ConfigurarControladorFluxoTeorico(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.Identidade, this.ConfiguracaoControladorFluxo));

                if (avisosConfigControladorFluxo == AvisosControladorFluxoTeorico.NENHUM)
                {
                    this.listConfiguracaoControladorFluxo[2] = this.ConfiguracaoControladorFluxo.Clone();
                    this.HabilitarCalibracao = false;
                    this.HabilitarRestaurar = false;
                    this.HabilitarReal = true;
                    this.ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    await this.MessageDialog.ShowAsync(avisosConfigControladorFluxo.ToString(), "Erro - Salvar Calibracao", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
        }

        /// <summary>
        /// Copies the five screen fields into the configuration being edited. A null field
        /// becomes 0.
        /// </summary>
        private void CopiarCamposParaConfiguracao()
        {
            this.ConfiguracaoControladorFluxo.ZonaMorta = new Percent(this.ZonaMorta.GetValueOrDefault());
            this.ConfiguracaoControladorFluxo.PotenciaInicial = new Percent(this.PotencialInicial.GetValueOrDefault());
            this.ConfiguracaoControladorFluxo.PotenciaMinima = new Percent(this.PotenciaMinimo.GetValueOrDefault());
            this.ConfiguracaoControladorFluxo.PotenciaMaxima = new Percent(this.PotenciaMaximo.GetValueOrDefault());
            this.ConfiguracaoControladorFluxo.IncrementoMaximo = new Percent(this.IncrementalInicial.GetValueOrDefault());
        }

        /// <summary>
        /// Writes the configuration being edited to the electronics, with the five screen fields
        /// copied into it first. The list snapshot is not updated.
        /// </summary>
        private async Task FuncaoSalvarDadosCalibradosReal()
        {
            this.CopiarCamposParaConfiguracao();
            if (this.ProdutoSelecionado == this.Produtos[0])
            {
                if (this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente.IsNull())
                {
                    return;
                }

                AvisosControladorFluxo avisosConfigControladorFluxo = await this.Bus.Send(new ConfigurarControladorFluxo(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente, this.ConfiguracaoControladorFluxo));

                // Success turns off only the electronics-save action; the other flags keep their
                // values.
                if (avisosConfigControladorFluxo == AvisosControladorFluxo.NENHUM)
                {
                    this.HabilitarCalibracaoReal = false;
                    this.ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    // On a warning the electronics-save action stays enabled for another attempt.
                    this.HabilitarCalibracaoReal = true;
                    await this.MessageDialog.ShowAsync(avisosConfigControladorFluxo.ToString(), "Erro - Salvar Eletronica", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
            else if (this.Produtos.Count > 1 && this.ProdutoSelecionado == this.Produtos[1])
            {
                if (this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente.IsNull())
                {
                    return;
                }

                AvisosControladorFluxo avisosConfigControladorFluxo = await this.Bus.Send(new ConfigurarControladorFluxo(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico3.IdentidadeComponente, this.ConfiguracaoControladorFluxo));

                if (avisosConfigControladorFluxo == AvisosControladorFluxo.NENHUM)
                {
                    this.HabilitarCalibracaoReal = false;
                    this.ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    this.HabilitarCalibracaoReal = true;
                    await this.MessageDialog.ShowAsync(avisosConfigControladorFluxo.ToString(), "Erro - Salvar Eletronica", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
            else if (this.Produtos.Count > 2 && this.ProdutoSelecionado == this.Produtos[2])
            {
                if (this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente.IsNull())
                {
                    return;
                }

                AvisosControladorFluxo avisosConfigControladorFluxo = await this.Bus.Send(new ConfigurarControladorFluxo(this.ModeloControlador.SessaoDoDispositivo.Identidade.IdentidadeDispositivo, this.ModeloControlador.DispositivoControlando.ComponenteTeorico5.IdentidadeComponente, this.ConfiguracaoControladorFluxo));

                if (avisosConfigControladorFluxo == AvisosControladorFluxo.NENHUM)
                {
                    this.HabilitarCalibracaoReal = false;
                    this.ShowPopupCalibrar?.Execute(null);
                }
                else
                {
                    this.HabilitarCalibracaoReal = true;
                    await this.MessageDialog.ShowAsync(avisosConfigControladorFluxo.ToString(), "Erro - Salvar Eletronica", EventLevel.Warning, MessageDialogResult.OK);
                }
            }
        }

        /// <summary>
        /// Runs synchronously and returns an already completed task to match the command's
        /// signature.
        /// </summary>
        private Task FuncaoRestaurarParametros()
        {
            if (this.ProdutoSelecionado == this.Produtos[0])
            {
                // Edits of the five screen fields never reach ConfiguracaoControladorFluxo, so
                // restore runs whether or not the configuration differs from the snapshot.
                if (this.RealizarRestauracao)
                {
                    this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                    // The current configuration becomes a clone, so the snapshot itself stays
                    // untouched after a restore.
                    this.ConfiguracaoControladorFluxo = this.listConfiguracaoControladorFluxo[0].Clone();
                    this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                    this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                    this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                    this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                    this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                    this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;

                    // Set after the field setters, which would otherwise leave calibrate and
                    // restore enabled. HabilitarCalibracaoReal is not reset here and keeps
                    // whatever HabilitarBotoes left.
                    this.HabilitarCalibracao = false;
                    this.HabilitarReal = true;
                    this.HabilitarRestaurar = false;
                }
            }
            else if (this.Produtos.Count > 1 && this.ProdutoSelecionado == this.Produtos[1])
            {
                if (this.RealizarRestauracao)
                {
                    this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                    this.ConfiguracaoControladorFluxo = this.listConfiguracaoControladorFluxo[1].Clone();
                    this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                    this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                    this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                    this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                    this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                    this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;

                    this.HabilitarCalibracao = false;
                    this.HabilitarReal = true;
                    this.HabilitarRestaurar = false;
                }
            }
            else if (this.Produtos.Count > 2 && this.ProdutoSelecionado == this.Produtos[2])
            {
                if (this.RealizarRestauracao)
                {
                    this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                    this.ConfiguracaoControladorFluxo = this.listConfiguracaoControladorFluxo[2].Clone();
                    this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                    this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                    this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                    this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                    this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                    this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;

                    this.HabilitarCalibracao = false;
                    this.HabilitarReal = true;
                    this.HabilitarRestaurar = false;
                }
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs only for the current configuration instance. A minimum or maximum change re-checks
        /// the range. Any other property name skips to the enable block and uses the last
        /// boolAtivarDuty result.
        /// </summary>
        private void ConfiguracaoControladorFluxo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(this.ConfiguracaoControladorFluxo.PotenciaMinima) ||
                e.PropertyName == nameof(this.ConfiguracaoControladorFluxo.PotenciaMaxima))
            {
                // With a null configuration each lifted comparison is false, so the check passes.
                // For example, minimum 30 and maximum 20 gives 30 > 20, which disables all three
                // actions.
                if ((this.ConfiguracaoControladorFluxo?.PotenciaMinima.Value < 0) ||
                    (this.ConfiguracaoControladorFluxo?.PotenciaMaxima.Value < 0) ||
                    (this.ConfiguracaoControladorFluxo?.PotenciaMinima.Value > this.ConfiguracaoControladorFluxo?.PotenciaMaxima.Value))
                {
                    this.boolAtivarDuty = false;
                    this.HabilitarCalibracao = false;
                    this.HabilitarCalibracaoReal = false;
                    this.HabilitarRestaurar = false;
                    // The early return leaves HabilitarReal unchanged while the values are
                    // invalid.
                    return;
                }

                this.boolAtivarDuty = true;
            }

            if (this.boolAtivarLpm && this.boolAtivarDuty)
            {
                this.HabilitarCalibracao = true;
                this.HabilitarCalibracaoReal = true;
                this.HabilitarRestaurar = true;
            }
            else
            {
                this.HabilitarCalibracao = false;
                this.HabilitarCalibracaoReal = false;
                this.HabilitarRestaurar = false;
            }

            // Any accepted edit disables reading from the electronics until a save, restore or
            // product switch enables it again.
            this.HabilitarReal = false;
        }

        /// <summary>
        /// ZonaMorta and IncrementalInicial have no range rule of their own; changing them still
        /// re-runs the whole minimum/maximum check.
        /// </summary>
        private void OnZonaMortaChanged()
        {
            this.HabilitarBotoes();
        }

        /// <summary>
        /// Same range rule as the configuration handler, but applied to the screen fields. A null
        /// field makes its comparisons false. For example, minimum null and maximum 50 passes,
        /// minimum 60 and maximum 50 fails, and minimum 0 and maximum 0 passes.
        /// </summary>
        private void HabilitarBotoes()
        {
            if (this.PotenciaMinimo < 0f || this.PotenciaMaximo < 0f ||
                    this.PotenciaMinimo > this.PotenciaMaximo)
            {
                this.boolAtivarDuty = false;
                this.HabilitarCalibracao = false;
                this.HabilitarCalibracaoReal = false;
                this.HabilitarRestaurar = false;
                return;
            }

            this.boolAtivarDuty = true;

            if (this.boolAtivarLpm && this.boolAtivarDuty)
            {
                this.HabilitarCalibracao = true;
                this.HabilitarCalibracaoReal = true;
                this.HabilitarRestaurar = true;
            }
            else
            {
                this.HabilitarCalibracao = false;
                this.HabilitarCalibracaoReal = false;
                this.HabilitarRestaurar = false;
            }

            this.HabilitarReal = false;
        }

        private void OnPotencialInicialChanged()
        {
            this.HabilitarBotoes();
        }

        private void OnPotenciaMinimoChanged()
        {
            this.HabilitarBotoes();
        }

        private void OnPotenciaMaximoChanged()
        {
            this.HabilitarBotoes();
        }

        private void OnIncrementalInicialChanged()
        {
            this.HabilitarBotoes();
        }

        /// <summary>
        /// Carrega a configuração do produto selecionado.
        /// </summary>
        private void OnProdutoSelecionadoChanged()
        {
            // Requires Produtos to be filled: with an empty list, Produtos[0] throws. A name that
            // matches no entry leaves the configuration as it was, but the flags below are still
            // reset.
            if (this.ProdutoSelecionado == this.Produtos[0])
            {
                this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                // Replacing with a clone of the snapshot discards unsaved edits of the previously
                // selected product.
                this.ConfiguracaoControladorFluxo = this.listConfiguracaoControladorFluxo[0].Clone();
                this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;
            }
            else if (this.Produtos.Count > 1 && this.ProdutoSelecionado == this.Produtos[1])
            {
                this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                this.ConfiguracaoControladorFluxo = this.listConfiguracaoControladorFluxo[1].Clone();
                this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;
            }
            else if (this.Produtos.Count > 2 && this.ProdutoSelecionado == this.Produtos[2])
            {
                this.ConfiguracaoControladorFluxo.PropertyChanged -= this.ConfiguracaoControladorFluxo_PropertyChanged;
                this.ConfiguracaoControladorFluxo = this.listConfiguracaoControladorFluxo[2].Clone();
                this.ZonaMorta = this.ConfiguracaoControladorFluxo.ZonaMorta.Value;
                this.PotencialInicial = this.ConfiguracaoControladorFluxo.PotenciaInicial.Value;
                this.PotenciaMinimo = this.ConfiguracaoControladorFluxo.PotenciaMinima.Value;
                this.PotenciaMaximo = this.ConfiguracaoControladorFluxo.PotenciaMaxima.Value;
                this.IncrementalInicial = this.ConfiguracaoControladorFluxo.IncrementoMaximo.Value;
                this.ConfiguracaoControladorFluxo.PropertyChanged += this.ConfiguracaoControladorFluxo_PropertyChanged;
            }

            // Runs after the field setters so that switching product always ends with calibration
            // off and reading from the electronics on. HabilitarRestaurar keeps the value
            // HabilitarBotoes gave it.
            this.HabilitarCalibracao = false;
            this.HabilitarCalibracaoReal = false;
            this.HabilitarReal = true;
        }

        #endregion Métodos
    }
}
