/*
 * Edits each product's tank capacity and low-level alarm for a liquid controller, using one
 * DadosAlarmeCapacidade row per product (one to three, depending on the controller type).
 * OnRunStarting builds the rows from ModeloControlador.ParametrosEditaveis and subscribes to each
 * row's PropertyChanged. OnRunFinishing removes those subscriptions, so the two must stay paired.
 * Every row edit re-runs validation and toggles IsSalvarEnabled. TaskComandoSalvar copies the rows
 * back into ParametrosEditaveis by position, hands persistence to the base save and runs
 * ShowPopupSalvar on success.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Solribex.Framework.Aplicacao;
using Solribex.Presentation.View;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Validation;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;
using System.Linq;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposAplicacao;


namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public class ModeloApresentacaoConfiguracaoDoTanque : ModeloApresentacaoControladorLiquidoIdentidade
    {
        /// <summary>
        /// Rows in slot order: index 0 is P1, 1 is P2 and 2 is P3. TaskComandoSalvar reads them by
        /// this order, so the collection must hold at least as many rows as the current controller
        /// type has products.
        /// </summary>
        public ObservableCollection<DadosAlarmeCapacidade> DadosCapacidadeCollection { get; } = new ObservableCollection<DadosAlarmeCapacidade>();
        public ModeloApresentacaoConfiguracaoDoTanque(Bus bus, MessageDialog messageDialog, System.Threading.SynchronizationContext synchronizatonContext, NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
        {
            // A no-op default, so the Execute call after a successful save never runs on null. A
            // view can replace it through the setter.
            ShowPopupSalvar = new SynchronizedCommand(()=>{});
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

        protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
        {
            await base.OnRunStarting(input).WithSync();
            Solribex.Validation.Requires.NotNull(ModeloControlador, nameof(ModeloControlador));
           
            // Rows are seeded from ParametrosEditaveis, the same object that TaskComandoSalvar
            // writes into.
            var parametros = ModeloControlador.ParametrosEditaveis;

            // Each matched case clears the rows and rebuilds them. A controller type that matches
            // no case leaves the collection as it was.
            switch (input)
            {
                case IdentidadeTipoControladorPulverizacao.TerraPresenca:
                case IdentidadeTipoControladorPulverizacao.TerraPresenca_Legado:
                    DadosCapacidadeCollection.Clear();
                    DadosCapacidadeCollection.Add(ProcessarDadosDoProduto(parametros.TanqueP1, parametros.PorcentagemNivelTanqueP1, parametros.NomeProdutoP1, StringsLiquido.Produto1));
                break;
                case IdentidadeTipoControladorPulverizacao.TerraPresencaDupla:
                case IdentidadeTipoControladorPulverizacao.TerraPresencaDupla_Legado:
                    DadosCapacidadeCollection.Clear();
                    DadosCapacidadeCollection.Add(ProcessarDadosDoProduto(parametros.TanqueP1, parametros.PorcentagemNivelTanqueP1, parametros.NomeProdutoP1, StringsLiquido.Produto1));
                    DadosCapacidadeCollection.Add(ProcessarDadosDoProduto(parametros.TanqueP2, parametros.PorcentagemNivelTanqueP2, parametros.NomeProdutoP2, StringsLiquido.Produto2));
                break;
                case IdentidadeTipoControladorPulverizacao.TerraPresencaTripla_Legado:
                case IdentidadeTipoControladorPulverizacao.TerraPresencaTripla:
                    DadosCapacidadeCollection.Clear();
                    DadosCapacidadeCollection.Add(ProcessarDadosDoProduto(parametros.TanqueP1, parametros.PorcentagemNivelTanqueP1, parametros.NomeProdutoP1, StringsLiquido.Produto1));
                    DadosCapacidadeCollection.Add(ProcessarDadosDoProduto(parametros.TanqueP2, parametros.PorcentagemNivelTanqueP2, parametros.NomeProdutoP2, StringsLiquido.Produto2));
                    DadosCapacidadeCollection.Add(ProcessarDadosDoProduto(parametros.TanqueP3, parametros.PorcentagemNivelTanqueP3, parametros.NomeProdutoP3, StringsLiquido.Produto3));
                    break;
            }
            // Handlers are attached only after the rows are fully built, so the initializer
            // assignments in ProcessarDadosDoProduto never trigger validation and Save starts
            // disabled.
            IsSalvarEnabled = false;
            foreach (var item in DadosCapacidadeCollection)
            {
                item.PropertyChanged += DadosAlarmeCapacidade_PropertyChanged;
            }
        }

        protected override Task OnRunFinishing()
        {
            // Detaches the handler from the rows currently in the collection. The rows themselves
            // stay until the next run start rebuilds them.
            foreach (var item in DadosCapacidadeCollection)
            {
                item.PropertyChanged -= DadosAlarmeCapacidade_PropertyChanged;
            }

            return base.OnRunFinishing();
        }

        protected override async Task<bool> TaskComandoSalvar()
        {
            // Switches on the controller's stored type, not on the run input. If the rows were
            // built for fewer products, the collection indexer throws ArgumentOutOfRangeException.
            switch (ModeloControlador.IdentidadeTipoControlador.Valor)
            {
                case IdentidadeTipoControladorPulverizacao.TerraPresenca:
                case IdentidadeTipoControladorPulverizacao.TerraPresenca_Legado:
                    // A null, empty or whitespace-only name is stored as that slot's translated
                    // default name.
                    ModeloControlador.ParametrosEditaveis.NomeProdutoP1 = string.IsNullOrWhiteSpace(DadosCapacidadeCollection[0].NomeProduto) ? StringsLiquido.Produto1 : DadosCapacidadeCollection[0].NomeProduto;
                    ModeloControlador.ParametrosEditaveis.TanqueP1 = DadosCapacidadeCollection[0].CapacidadeDoTanque;
                    ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP1 = DadosCapacidadeCollection[0].PorcentagemNivelAlarme;
                    break;
                case IdentidadeTipoControladorPulverizacao.TerraPresencaDupla:
                case IdentidadeTipoControladorPulverizacao.TerraPresencaDupla_Legado:
                    ModeloControlador.ParametrosEditaveis.NomeProdutoP1 = string.IsNullOrWhiteSpace(DadosCapacidadeCollection[0].NomeProduto) ? StringsLiquido.Produto1 : DadosCapacidadeCollection[0].NomeProduto;
                    ModeloControlador.ParametrosEditaveis.NomeProdutoP2 = string.IsNullOrWhiteSpace(DadosCapacidadeCollection[1].NomeProduto) ? StringsLiquido.Produto2 : DadosCapacidadeCollection[1].NomeProduto;
                    ModeloControlador.ParametrosEditaveis.TanqueP1 = DadosCapacidadeCollection[0].CapacidadeDoTanque;
                    ModeloControlador.ParametrosEditaveis.TanqueP2 = DadosCapacidadeCollection[1].CapacidadeDoTanque;
                    ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP1 = DadosCapacidadeCollection[0].PorcentagemNivelAlarme;
                    ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP2 = DadosCapacidadeCollection[1].PorcentagemNivelAlarme;
                    break;
                case IdentidadeTipoControladorPulverizacao.TerraPresencaTripla:
                case IdentidadeTipoControladorPulverizacao.TerraPresencaTripla_Legado:
                    ModeloControlador.ParametrosEditaveis.NomeProdutoP1 = string.IsNullOrWhiteSpace(DadosCapacidadeCollection[0].NomeProduto) ? StringsLiquido.Produto1 : DadosCapacidadeCollection[0].NomeProduto;
                    ModeloControlador.ParametrosEditaveis.NomeProdutoP2 = string.IsNullOrWhiteSpace(DadosCapacidadeCollection[1].NomeProduto) ? StringsLiquido.Produto2 : DadosCapacidadeCollection[1].NomeProduto;
                    ModeloControlador.ParametrosEditaveis.NomeProdutoP3 = string.IsNullOrWhiteSpace(DadosCapacidadeCollection[2].NomeProduto) ? StringsLiquido.Produto3 : DadosCapacidadeCollection[2].NomeProduto;
                    ModeloControlador.ParametrosEditaveis.TanqueP1 = DadosCapacidadeCollection[0].CapacidadeDoTanque;
                    ModeloControlador.ParametrosEditaveis.TanqueP2 = DadosCapacidadeCollection[1].CapacidadeDoTanque;
                    ModeloControlador.ParametrosEditaveis.TanqueP3 = DadosCapacidadeCollection[2].CapacidadeDoTanque;
                    ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP1 = DadosCapacidadeCollection[0].PorcentagemNivelAlarme;
                    ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP2 = DadosCapacidadeCollection[1].PorcentagemNivelAlarme;     
                    ModeloControlador.ParametrosEditaveis.PorcentagemNivelTanqueP3 = DadosCapacidadeCollection[2].PorcentagemNivelAlarme;
                    break;
            }
            // The result comes from the base save. Save is disabled whether or not it succeeds,
            // and only success runs the popup.
            var sucesso = await base.TaskComandoSalvar().WithSync();

            if (sucesso)
            {
                ShowPopupSalvar.Execute(null);
            }
            
            IsSalvarEnabled = false;
            return sucesso;
        }

        /// <summary>
        /// Builds one row. A missing or non-positive capacity becomes 1000. The alarm level is the
        /// capacity times the stored percentage divided by 100 and rounded: capacity 2000 with 15
        /// gives 300. A null percentage makes .Value throw InvalidOperationException. An empty name
        /// is replaced by nomeTraducao.
        /// </summary>
        private DadosAlarmeCapacidade ProcessarDadosDoProduto(float? paramCapacidade, float? paramPorcentagem, string nomeProduto, string nomeTraducao)
        {
            var capacidade = paramCapacidade != null && paramCapacidade > 0 ? paramCapacidade.Value : 1000;
            return new DadosAlarmeCapacidade()
            {
                NomeProduto = nomeProduto.IsNullOrEmpty() ? nomeTraducao : nomeProduto,
                CapacidadeDoTanque = capacidade,
                LtNivelAlarme = (float)Math.Round(capacidade * paramPorcentagem.Value / 100)
            };
        }

        private void DadosAlarmeCapacidade_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Runs after any edit to a subscribed row and enables Save only when every check below
            // passes for this change.
            var produto = sender as DadosAlarmeCapacidade;
            if (produto == null) return;

            // Name and capacity are checked only on the row that changed, and only when that
            // property is the one that changed.
            if (e.PropertyName == nameof(DadosAlarmeCapacidade.NomeProduto) && string.IsNullOrEmpty(produto.NomeProduto))
            {
                IsSalvarEnabled = false;
                return;
            }

            if (e.PropertyName == nameof(DadosAlarmeCapacidade.CapacidadeDoTanque) && produto.CapacidadeDoTanque <= 0)
            {
                IsSalvarEnabled = false;
                return;
            }

            
            // This scan covers all rows. Any alarm at or above its row's capacity disables Save:
            // with capacity 1000, an alarm of 1000 or 1200 fails and 999 passes. A non-positive
            // alarm counts only when the change was to LtNivelAlarme.
            if (DadosCapacidadeCollection.Any(item => 
                (e.PropertyName == nameof(DadosAlarmeCapacidade.LtNivelAlarme) && item.LtNivelAlarme <= 0) || 
                 item.LtNivelAlarme == item.CapacidadeDoTanque || 
                 item.LtNivelAlarme > item.CapacidadeDoTanque))
            {
                IsSalvarEnabled = false;
                return;
            }

            // Reached when no check above fails for this change. The names and capacities of other
            // rows are not checked again here.
            IsSalvarEnabled = true;
        }
    }
}
