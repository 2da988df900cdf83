/*
 * Backs a spraying controller's simulated-speed screen. OnRunStarting receives the controller
 * model and fills the product list and the bound values. Selecting a product then copies that
 * product's theoretical sensor dose into the editable DoseTeoricaLt. Bound commands toggle the run
 * flag together with every section, toggle one section by index, step the simulated speed, and
 * send the edited dose to the controller through TrocarComando. Status is the shared run flag: a
 * dose is sent only while it is true, and SetDoseEnabled turns true on each dose change and false
 * once a dose is accepted.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.Contracts;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens;
using Solribex.Presentation.View;
namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao
{
    public class ModeloApresentacaoVelocidadeSimulada : ModeloApresentacaoBase<ModeloControladorPulverizacao>
    {
        /// <summary>
        /// Rebuilt on each run start with one to three names in P1, P2, P3 order, so it is never
        /// empty after a start and index 0 is the first configured product.
        /// </summary>
        public ObservableCollection<String> Produtos { get; } = new ObservableCollection<String>();

        /// <summary>
        /// Controller type taken from the input on run start; it only decides how many product
        /// names are listed.
        /// </summary>
        private IdentidadeTipoControladorPulverizacao identidade;

        public ModeloApresentacaoVelocidadeSimulada(Bus bus,
                                        MessageDialog messageDialog,
                                        SynchronizationContext synchronizatonContext,
                                        NavigationController navigationController) : base(bus, messageDialog, synchronizatonContext, navigationController)
        {
            // Commands that take a parameter receive it as object. The speed and section handlers
            // parse its string form and do nothing when parsing fails.
            ComandoVelocidadeSimulada = new SynchronizedCommand(TaskVelocidadeSimulada);
            ComandoSetDoseTeorica = new SynchronizedCommand(TaskSetDoseTeorica);
            ComandoIniciarVelocidadeSimulada = new SynchronizedCommand(TaskIniciarVelocidadeSimulada);
            ComandoAlterarStatusSecao = new SynchronizedCommand(TaskAlterarStatusSecao);
            ComandoAlterarPonteciaManual = new SynchronizedCommand(TaskAlterarPonteciaManual);
        }


        #region " Parametros "




        /// <summary>Gets or sets property value</summary>
        public Int32 DoseTeoricaLt
        {
            get { return this.doseTeoricaLt; }
            set
            {
                // Unchanged values return early, so neither the change hook nor PropertyChanged
                // fires. Every setter below keeps the same guard.
                if (this.doseTeoricaLt == value)
                    return;

                this.doseTeoricaLt = value;
                // Runs before the notification, so SetDoseEnabled is already true when bindings
                // read the new dose.
                this.OnDoseTeoricaLtChanged();
                this.OnPropertyChanged("DoseTeoricaLt");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single PotenciaMinima
        {
            get { return this.potenciaMinima; }
            private set
            {
                if (this.potenciaMinima == value)
                    return;

                this.potenciaMinima = value;
                this.OnPropertyChanged("PotenciaMinima");
            }
        }

        /// <summary>Gets or sets property value</summary>
        public Single Largura
        {
            get { return this.largura; }
            private set
            {
                if (this.largura == value)
                    return;

                this.largura = value;
                this.OnPropertyChanged("Largura");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single LitrosPorMinutoReal
        {
            get { return this.litrosPorMinutoReal; }
            private set
            {
                if (this.litrosPorMinutoReal == value)
                    return;

                this.litrosPorMinutoReal = value;
                this.OnPropertyChanged("LitrosPorMinutoReal");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single LitrosPorMinutoRealFiltrado
        {
            get { return this.litrosPorMinutoRealFiltrado; }
            private set
            {
                if (this.litrosPorMinutoRealFiltrado == value)
                    return;

                this.litrosPorMinutoRealFiltrado = value;
                this.OnPropertyChanged("LitrosPorMinutoRealFiltrado");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single DoseRealLt
        {
            get { return this.doseRealLt; }
            private set
            {
                if (this.doseRealLt == value)
                    return;

                this.doseRealLt = value;
                this.OnPropertyChanged("DoseRealLt");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single ErroDaDose
        {
            get { return this.erroDaDose; }
            private set
            {
                if (this.erroDaDose == value)
                    return;

                this.erroDaDose = value;
                this.OnPropertyChanged("ErroDaDose");
            }
        }

        /// <summary>Gets or sets property value</summary>
        public Single VelocidadeSimulada
        {
            get { return this.velocidadeSimulada; }
            set
            {
                if (this.velocidadeSimulada == value)
                    return;

                this.velocidadeSimulada = value;
                this.OnPropertyChanged("VelocidadeSimulada");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single CapacidadeTanque
        {
            get { return this.capacidadeTanque; }
            set
            {
                if (this.capacidadeTanque == value)
                    return;

                this.capacidadeTanque = value;
                this.OnPropertyChanged("CapacidadeTanque");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single ProdutoNoTanque
        {
            get { return this.produtoNoTanque; }
            set
            {
                if (this.produtoNoTanque == value)
                    return;

                this.produtoNoTanque = value;
                this.OnPropertyChanged("ProdutoNoTanque");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Boolean Status
        {
            // Backed by emExecucao, the run flag flipped by the start command and checked before a
            // dose is sent.
            get { return this.emExecucao; }
            set
            {
                if (this.emExecucao == value)
                    return;

                this.emExecucao = value;
                this.OnPropertyChanged("Status");
            }
        }

        /// <summary>Gets or sets property value</summary>
        public Boolean SetDoseEnabled
        {
            get { return this.setDoseEnabled; }
            set
            {
                if (this.setDoseEnabled == value)
                    return;

                this.setDoseEnabled = value;
                this.OnPropertyChanged("SetDoseEnabled");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Boolean SetDoseManualEnabled
        {
            get { return this.setDoseManualEnabled; }
            set
            {
                if (this.setDoseManualEnabled == value)
                    return;

                this.setDoseManualEnabled = value;
                this.OnPropertyChanged("SetDoseManualEnabled");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Boolean VelocidadeBaixa
        {
            // Written only by the speed command: true while the simulated speed is above zero,
            // false once it is clamped to zero.
            get { return this.velocidadeBaixa; }
            private set
            {
                if (this.velocidadeBaixa == value)
                    return;

                this.velocidadeBaixa = value;
                this.OnPropertyChanged("VelocidadeBaixa");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public Single LitrosPorMinutoManual
        {
            get { return this.litrosPorMinutoManual; }
            private set
            {
                if (this.litrosPorMinutoManual == value)
                    return;

                this.litrosPorMinutoManual = value;
                this.OnPropertyChanged("LitrosPorMinutoManual");
            }
        }

        /// <summary>Gets or sets property value</summary>
        public ICommand ComandoVelocidadeSimulada
        {
            get { return this.comandoVelocidadeSimulada; }
            set
            {
                if (Object.Equals(this.comandoVelocidadeSimulada, value))
                    return;

                this.comandoVelocidadeSimulada = value;
                this.OnPropertyChanged("ComandoVelocidadeSimulada");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public ICommand ComandoSetDoseTeorica
        {
            get { return this.comandoSetDoseTeorica; }
            set
            {
                if (Object.Equals(this.comandoSetDoseTeorica, value))
                    return;

                this.comandoSetDoseTeorica = value;
                this.OnPropertyChanged("ComandoSetDoseTeorica");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public ICommand ComandoIniciarVelocidadeSimulada
        {
            get { return this.comandoIniciarVelocidadeSimulada; }
            set
            {
                if (Object.Equals(this.comandoIniciarVelocidadeSimulada, value))
                    return;

                this.comandoIniciarVelocidadeSimulada = value;
                this.OnPropertyChanged("ComandoIniciarVelocidadeSimulada");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public ICommand ComandoAlterarStatusSecao
        {
            get { return this.comandoAlterarStatusSecao; }
            set
            {
                if (Object.Equals(this.comandoAlterarStatusSecao, value))
                    return;

                this.comandoAlterarStatusSecao = value;
                this.OnPropertyChanged("ComandoAlterarStatusSecao");
            }
        }

        private String produtoSelecionado = string.Empty;

        /// <summary>Gets or sets property value</summary>
        public String ProdutoSelecionado
        {
            get { return this.produtoSelecionado; }
            set
            {
                // Ordinal comparison, which is the same rule the == checks against the configured
                // names use in the handlers below.
                if (String.Equals(this.produtoSelecionado, value, StringComparison.Ordinal))
                    return;

                this.produtoSelecionado = value;
                // The hook reads ModeloControlador's parameters and sensors, so a product must not
                // be selected before OnRunStarting has assigned the model.
                this.OnProdutoSelecionadoChanged();
                this.OnPropertyChanged("ProdutoSelecionado");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public ReadOnlyObservableCollection<StatusSecaoControlador> ListaSessoes
        {
            get { return this.listaSessoes; }
            private set
            {
                if (Object.Equals(this.listaSessoes, value))
                    return;

                this.listaSessoes = value;
                this.OnPropertyChanged("ListaSessoes");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public ICommand ComandoAlterarPonteciaManual
        {
            get { return this.comandoAlterarPonteciaManual; }
            set
            {
                if (Object.Equals(this.comandoAlterarPonteciaManual, value))
                    return;

                this.comandoAlterarPonteciaManual = value;
                this.OnPropertyChanged("ComandoAlterarPonteciaManual");
            }
        }
        /// <summary>Gets or sets property value</summary>
        public ModeloControladorPulverizacao ModeloControlador
        {
            get { return this.modeloControlador; }
            private set
            {
                if (Object.Equals(this.modeloControlador, value))
                    return;

                this.modeloControlador = value;
                this.OnPropertyChanged("ModeloControlador");
            }
        }
        #endregion
        #region " Canais "


        #endregion

        #region " Metodos "

        /// <summary>
        /// Takes the controller: the configured names of the products its type has, its editable
        /// section statuses, its width, the first product's tank figures and the simulated speed.
        /// The first product is then selected, which loads its dose.
        /// </summary>
        protected override async Task OnRunStarting(ModeloControladorPulverizacao input)
        {
            await base.OnRunStarting(input).WithSync();
            // Assigned before anything reads it, because the product selection at the end of this
            // method goes through the model.
            this.ModeloControlador = input;
            this.identidade = input.Identidade;

            var parametros = this.ModeloControlador.Parametros;
            // Example: Produto3Posicional gives 3 and all three names are listed. A type not named
            // in the switch gives 1, so only NomeProdutoP1 is listed.
            var quantidadeProdutos = this.identidade switch
            {
                IdentidadeTipoControladorPulverizacao.Produto2Incremental or IdentidadeTipoControladorPulverizacao.Produto2Posicional => 2,
                IdentidadeTipoControladorPulverizacao.Produto3Incremental or IdentidadeTipoControladorPulverizacao.Produto3Posicional => 3,
                _ => 1
            };
            // Cleared first so that a repeated run start does not append the names a second time.
            this.Produtos.Clear();
            foreach (var nome in new[] { parametros.NomeProdutoP1, parametros.NomeProdutoP2, parametros.NomeProdutoP3 }.Take(quantidadeProdutos))
            {
                this.Produtos.Add(nome);
            }

            // The section objects are shared with the controller's editable status, so toggling a
            // Status here changes the controller model's own entries.
            this.ListaSessoes = this.ModeloControlador.StatusControladorEditavel.Secoes;
            this.Largura = this.ModeloControlador.Largura.Value;
            // A missing tank capacity, tank level or simulated speed becomes 0 instead of null.
            // Only product 1's tank figures are shown.
            this.CapacidadeTanque = parametros.TanqueP1 ?? 0;
            this.ProdutoNoTanque = this.ModeloControlador.Indicadores.NivelTanqueP1 ?? 0;
            this.VelocidadeSimulada = parametros.VelocidadeSimulada ?? 0;
            // Done last, once the model is set. The setter loads this product's dose, which sets
            // SetDoseEnabled when the dose differs. If the name equals the current selection, as
            // on a repeated start with the same names, the setter returns early and the dose is
            // not reloaded.
            this.ProdutoSelecionado = this.Produtos[0];
        }

        protected override async Task OnRunFinishing()
        {
            // Every section is switched off when the run ends, whether or not the start command
            // was ever used.
            for (Int32 i = 0; i < this.ListaSessoes.Count; i++)
            {
                this.ListaSessoes[i].Status = false;
            }
            // Base finishing runs only after the sections are off.
            await base.OnRunFinishing().WithSync();
        }

        private int doseTeoricaLt;
        private float potenciaMinima;
        private float largura;
        private float litrosPorMinutoReal;
        private float litrosPorMinutoRealFiltrado;
        private float doseRealLt;
        private float erroDaDose;
        private float velocidadeSimulada;
        private float capacidadeTanque;
        private float produtoNoTanque;
        private bool emExecucao;
        private bool setDoseEnabled;
        private bool setDoseManualEnabled;
        private bool velocidadeBaixa;
        private float litrosPorMinutoManual;
        private ICommand comandoVelocidadeSimulada;
        private ICommand comandoSetDoseTeorica;
        private ICommand comandoIniciarVelocidadeSimulada;
        private ICommand comandoAlterarStatusSecao;
        private ReadOnlyObservableCollection<StatusSecaoControlador> listaSessoes;
        private ICommand comandoAlterarPonteciaManual;
        private ModeloControladorPulverizacao modeloControlador;

        private async Task TaskAlterarPonteciaManual(object porcentagem)
        {

        }


        /// <summary>
        /// The parameter is a section index in string form: for example "2" toggles
        /// ListaSessoes[2]. Text that is not an integer, or a null parameter, is ignored.
        /// </summary>
        private async Task TaskAlterarStatusSecao(object status)
        {
            // Try parse a string status to int
            if (!int.TryParse(status?.ToString(), out int index))
            {
                return;
            }
            // The index must fall within ListaSessoes. A negative or too large value makes the
            // indexer throw ArgumentOutOfRangeException.
            ListaSessoes[index].Status = !ListaSessoes[index].Status;
        }
        private async Task TaskIniciarVelocidadeSimulada()
        {
            // Each call flips the run flag. The loop then forces every section to match it, so
            // starting switches all sections on and stopping switches all off, overriding any
            // single-section toggles made before.
            this.Status = !this.Status;
            for (Int32 i = 0; i < ListaSessoes.Count; i++)
            {
                this.ListaSessoes[i].Status = Status;
            }

        }

        private async Task TaskSetDoseTeorica()
        {
            // A negative dose raises the error dialog and is not applied.
            if (DoseTeoricaLt < 0)
            {
                await MessageDialog.ShowAsync(StringsLiquido.ErroDoseNegativaAplicacao,
                    StringsLiquido.Erro, EventLevel.Error,
                    MessageDialogResult.OK).WithSync();
                return;
            }
            // While stopped, a valid dose stays in DoseTeoricaLt but is not sent, and
            // SetDoseEnabled is left unchanged.
            if (Status == false)
            {
                return;
            }
            // Cleared before sending. It turns true again only when DoseTeoricaLt changes, through
            // OnDoseTeoricaLtChanged, so the same dose cannot be resent until it is edited.
            SetDoseEnabled = false;
            // Returns when either speed or dose is negative.
            if (VelocidadeSimulada < 0 || DoseTeoricaLt < 0) return;
            // The product is identified by comparing the selected name with the configured names
            // P1, P2 and P3; a name that matches none of them falls through with no action.
            // The dose goes to the selected product; the other products keep theirs.
            var sensores = ModeloControlador.Sensores;
            if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP1)
            {
                // TrocarComando takes all three doses at once. The unselected products' current
                // sensor doses are passed back, and a missing reading is sent as 0.
                ModeloControlador.TrocarComando(DoseTeoricaLt, sensores.DoseTeoricaP2 ?? 0, sensores.DoseTeoricaP3 ?? 0);
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP2)
            {
                // Example: with P2 selected, DoseTeoricaLt 150 and sensor doses P1 = 80 and P3 =
                // null, the call is TrocarComando(80, 150, 0).
                ModeloControlador.TrocarComando(sensores.DoseTeoricaP1 ?? 0, DoseTeoricaLt, sensores.DoseTeoricaP3 ?? 0);
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP3)
            {
                ModeloControlador.TrocarComando(sensores.DoseTeoricaP1 ?? 0, sensores.DoseTeoricaP2 ?? 0, DoseTeoricaLt);
            }
        }


        /// <summary>
        /// The parameter is a signed step added to the current speed, not an absolute speed.
        /// </summary>
        private async Task TaskVelocidadeSimulada(object velocidade)
        {
            // Parsed with the invariant culture, so "2.5" means two and a half whatever the UI
            // culture is. Unparsable or null input leaves the speed unchanged.
            if (!float.TryParse(velocidade?.ToString(), CultureInfo.InvariantCulture, out float resultado))
            {
                return;
            }
            // Example: at 1.5, a step of "-2" gives -0.5, which is clamped to 0 with
            // VelocidadeBaixa false. A step of "2.5" from 0 gives 2.5 with VelocidadeBaixa true.
            VelocidadeSimulada += resultado;
            if (VelocidadeSimulada <= 0.0f)
            {
                VelocidadeSimulada = 0;
                VelocidadeBaixa = false;
            }
            else
            {
                VelocidadeBaixa = true;
            }

            // The speed and VelocidadeBaixa are updated whether or not the run is active. The run
            // flag only gates what follows.
            if (Status == false)
            {
                return;
            }

            if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP1)
            {
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP2)
            {
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP3)
            {
            }
        }




        private async Task FuncaoAlterarComandoDose()
        {
            if (VelocidadeSimulada < 0 && DoseTeoricaLt < 0) return;
            if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP1)
            {
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP2)
            {
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP3)
            {
            }
        }

        /// <summary>
        /// Fires on every real change of the dose, whether it was typed by the user or loaded by a
        /// product selection.
        /// </summary>
        private void OnDoseTeoricaLtChanged()
        {

            // Makes the set-dose command available again after TaskSetDoseTeorica cleared it.
            this.SetDoseEnabled = true;
        }

        /// <summary>
        /// Copies the selected product's theoretical sensor dose into the editable dose. A name
        /// that matches none of P1 to P3 leaves the dose as it was.
        /// </summary>
        private void OnProdutoSelecionadoChanged()
        {
            if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP1)
            {
                // The int cast truncates toward zero, for example 12.7 becomes 12. Value throws
                // InvalidOperationException when the sensor has no reading.
                DoseTeoricaLt = (int)ModeloControlador.Sensores.DoseTeoricaP1.Value;
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP2)
            {
                DoseTeoricaLt = (int)ModeloControlador.Sensores.DoseTeoricaP2.Value;
            }
            else if (ProdutoSelecionado == ModeloControlador.Parametros.NomeProdutoP3)
            {
                DoseTeoricaLt = (int)ModeloControlador.Sensores.DoseTeoricaP3.Value;
            }

        }


        #endregion
    }
}
