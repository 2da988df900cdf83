/*
 * Backs a tank-refill screen for a spraying controller. When a run starts, it turns the
 * controller's parameters and level indicators into up to three product rows. It watches each row
 * for edits to recompute DesabilitarAbastecer, and on the refill command it writes new levels back
 * through the controller. Rows are subscribed in OnRunStarting and unsubscribed in OnRunFinishing,
 * so the edit handler is only live between those two calls. Rows are added in P1, P2, P3 order,
 * and that order is what maps a row index to a controller tank.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;
using Solribex.Presentation.View;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public class ModeloApresentacaoAbastecerTanque : ModeloApresentacaoBase<ModeloControladorPulverizacao>
    {
        #region Atributos

        private ICommand comandoAbastecer;
        private ICommand showPopupAbastecer;
        private bool desabilitarAbastecer;
        private ModeloControladorPulverizacao modeloControlador;
        #endregion Atributos

        #region Propriedades
        /// <summary>
        /// The collection is getter-only and is cleared rather than replaced at each run start, so
        /// bindings keep the same instance. Row index 0, 1 and 2 stands for products P1, P2 and P3.
        /// </summary>
        public ObservableCollection<DadosTanqueProdutos>? ProdutosTanque { get; }= new();

        public ModeloApresentacaoAbastecerTanque(Bus bus, MessageDialog messageDialog, SynchronizationContext synchronizatonContext, NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
        {
            ComandoAbastecer = new SynchronizedCommand(FuncaoAbastecerTanque);
            // The default popup command does nothing. FuncaoAbastecerTanque executes whatever
            // command is assigned here after a successful refill.
            ShowPopupAbastecer = new SynchronizedCommand(() => { });
        }

        public ICommand ComandoAbastecer
        {
            get => comandoAbastecer;
            set
            {
                // Equal assignments return early, so no PropertyChanged is raised for a value that
                // did not change. The other setters below follow the same rule.
                if (Equals(comandoAbastecer, value))
                { return; }

                comandoAbastecer = value;

                OnPropertyChanged("ComandoAbastecer");
            }
        }

        public ICommand ShowPopupAbastecer
        {
            get => showPopupAbastecer;
            set
            {
                if (Equals(showPopupAbastecer, value))
                { return; }

                showPopupAbastecer = value;

                OnPropertyChanged("ShowPopupAbastecer");
            }
        }

        public bool DesabilitarAbastecer
        {
            get => desabilitarAbastecer;
            set
            {
                if (desabilitarAbastecer == value)
                { return; }

                desabilitarAbastecer = value;

                OnPropertyChanged("DesabilitarAbastecer");
            }
        }

        public ModeloControladorPulverizacao ModeloControlador
        {
            get => modeloControlador;
            private set
            {
                if (Equals(modeloControlador, value))
                { return; }

                modeloControlador = value;

                OnPropertyChanged("ModeloControlador");
            }
        }
        #endregion Propriedades

        #region Funcoes

        /// <summary>
        /// Takes the controller and builds one row per product of its type, grouped as the tank
        /// configuration screen groups them, from the parameters and the current tank levels.
        /// </summary>
        protected override async Task OnRunStarting(ModeloControladorPulverizacao input)
        {
            // The base start runs before the controller is stored and the rows are built.
            await base.OnRunStarting(input).WithSync();
            ModeloControlador = input;

            var parametros = ModeloControlador.Parametros;
            var indicadores = ModeloControlador.Indicadores;
            // Rows from a previous run are dropped first. An identity outside the cases below
            // leaves the list empty, and refilling then does nothing.
            ProdutosTanque.Clear();
            switch (ModeloControlador.Identidade)
            {
                case IdentidadeTipoControladorPulverizacao.TerraPresenca:
                case IdentidadeTipoControladorPulverizacao.TerraPresenca_Legado:
                    ProdutosTanque.Add(CriarDadosTanqueProdutos(parametros.NomeProdutoP1, StringsLiquido.Produto1, parametros.TanqueP1, parametros.PorcentagemNivelTanqueP1, indicadores.NivelTanqueP1));
                    break;
                case IdentidadeTipoControladorPulverizacao.TerraPresencaDupla:
                case IdentidadeTipoControladorPulverizacao.TerraPresencaDupla_Legado:
                    ProdutosTanque.Add(CriarDadosTanqueProdutos(parametros.NomeProdutoP1, StringsLiquido.Produto1, parametros.TanqueP1, parametros.PorcentagemNivelTanqueP1, indicadores.NivelTanqueP1));
                    ProdutosTanque.Add(CriarDadosTanqueProdutos(parametros.NomeProdutoP2, StringsLiquido.Produto2, parametros.TanqueP2, parametros.PorcentagemNivelTanqueP2, indicadores.NivelTanqueP2));
                    break;
                case IdentidadeTipoControladorPulverizacao.TerraPresencaTripla:
                case IdentidadeTipoControladorPulverizacao.TerraPresencaTripla_Legado:
                    ProdutosTanque.Add(CriarDadosTanqueProdutos(parametros.NomeProdutoP1, StringsLiquido.Produto1, parametros.TanqueP1, parametros.PorcentagemNivelTanqueP1, indicadores.NivelTanqueP1));
                    ProdutosTanque.Add(CriarDadosTanqueProdutos(parametros.NomeProdutoP2, StringsLiquido.Produto2, parametros.TanqueP2, parametros.PorcentagemNivelTanqueP2, indicadores.NivelTanqueP2));
                    ProdutosTanque.Add(CriarDadosTanqueProdutos(parametros.NomeProdutoP3, StringsLiquido.Produto3, parametros.TanqueP3, parametros.PorcentagemNivelTanqueP3, indicadores.NivelTanqueP3));
                    break;
            }

            // Every row is subscribed only after all rows exist, because the handler reads the
            // whole list.
            foreach (var item in ProdutosTanque)
            {
                item.PropertyChanged += ModeloApresentacaoTanqueDoProduto_PropertyChanged;
            }
        }

        protected override Task OnRunFinishing()
        {
            for (var i = 0; i < ProdutosTanque.Count; i++)
            {
                ProdutosTanque[i].PropertyChanged -= ModeloApresentacaoTanqueDoProduto_PropertyChanged;
            }

            return base.OnRunFinishing();
        }

        private void ModeloApresentacaoTanqueDoProduto_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // The rules are checked in order, and the first match wins. Any requested amount above
            // its tank's capacity forces the flag to false, whatever the selection.
            if (ProdutosTanque.Any(item => item.Abastecer > item.Capacidade))
            {
                DesabilitarAbastecer = false;
                return;
            }

            // A selected tank that is already full, within 0.001 L, with no amount typed also
            // forces false.
            if (ProdutosTanque.Any(item => item.Selecionado && Math.Abs(item.Capacidade - item.TanqueAtualEmLitros) < 0.001f && item.Abastecer.IsNull()))
            {
                DesabilitarAbastecer = false;
                return;
            }

            // Otherwise the flag is true only when some selected, not-full tank has no amount
            // typed. For example, with capacity 500, current 200 and Abastecer null, the result is
            // true. Typing 300 into that same row makes it false.
            DesabilitarAbastecer = ProdutosTanque.Any(item => item is { Selecionado: true, Capacidade: var capacidade, TanqueAtualEmLitros: var tanqueAtual } && Math.Abs(capacidade - tanqueAtual) >= 0.001f && item.Abastecer is null);
        }

        private DadosTanqueProdutos CriarDadosTanqueProdutos(string? nomeProduto, string? nomeTraducao, float? capacidadeTanque, float? porcentagemNivelDoTanque, float? tanqueAtual)
        {
            // Fallbacks apply for missing values. An empty product name uses the translated label.
            // A null or non-positive capacity becomes 1000, so null or 0 gives 1000 and 750 stays
            // 750. A missing alarm percentage or level becomes 0.
            return new DadosTanqueProdutos
            {
                Nome = nomeProduto.IsNullOrEmpty() ? nomeTraducao : nomeProduto,
                Capacidade = capacidadeTanque != null && capacidadeTanque > 0f ? (float)capacidadeTanque : 1000f,
                PorcentagemNivelDoAlarme = porcentagemNivelDoTanque ?? 0f,
                TanqueAtualEmLitros = tanqueAtual ?? 0f
            };
        }

        private async Task FuncaoAbastecerTanque()
        {
            var abastecerTanque = false;
            var mensagem = string.Empty;
            // There is one slot per possible product. Slots stay null for tanks that are not
            // refilled, and the controller receives them as null.
            var novosNiveisDosTanques = new float?[3];
            for (var i = 0; i < ProdutosTanque.Count; i++)
            {
                if (ProdutosTanque[i].Selecionado == false)
                {
                    continue;
                }

                // A selected tank that is already full is skipped when the amount is empty or at
                // least its capacity. Its name is collected for the warning instead.
                if (Math.Abs(ProdutosTanque[i].TanqueAtualEmLitros - ProdutosTanque[i].Capacidade) < 0.001f && (ProdutosTanque[i].Abastecer.IsNull() || ProdutosTanque[i].Abastecer >= ProdutosTanque[i].Capacidade))
                {
                    mensagem += ProdutosTanque[i].Nome + " - ";
                    continue;
                }

                // An empty amount means fill to capacity. For example, capacity 500 and current
                // 200 with Abastecer null sets the level to 500.
                ProdutosTanque[i].Abastecer ??= ProdutosTanque[i].Capacidade;
                ProdutosTanque[i].TanqueAtualEmLitros = (float)ProdutosTanque[i].Abastecer!;
                novosNiveisDosTanques[i] = ProdutosTanque[i].TanqueAtualEmLitros;
                abastecerTanque = true;
                // Clearing the selection and the amount raises PropertyChanged on the row. This
                // re-runs the handler while the loop is still going.
                ProdutosTanque[i].Selecionado = false;
                ProdutosTanque[i].Abastecer = null;
            }

            if (abastecerTanque)
            {
                // The controller is called only if at least one tank got a new level. The popup is
                // shown only after that call completes.
                await ModeloControlador.AbastecerTanque(novosNiveisDosTanques[0], novosNiveisDosTanques[1], novosNiveisDosTanques[2]).WithSync();
                ShowPopupAbastecer?.Execute(null);
            }

            if (!mensagem.IsNullOrEmpty())
            {
                // Names were joined with " - ", so the trailing separator is trimmed. For example,
                // "A - B - " becomes "A - B".
                await MessageDialog.ShowAsync(StringsLiquido.OsSeguintesTanqueNaoForamReabastecidosAviso + ":\n " + mensagem.TrimEnd(' ', '-'), assetFileName: null, EventLevel.Warning).NoSync();
            }

            // The flag is reset after every refill attempt, whatever the outcome.
            DesabilitarAbastecer = false;
        }
        #endregion Funcoes
    }
}
