/*
 * Builds the operator's flow settings screen for a theoretical spray controller that handles one
 * to three products. The controller identity passed to OnRunStarting sets the product count and
 * whether the incremental or the positional flow controller is used. Startup fills the product
 * names, then asks the bus for one flow controller configuration per product, then selects the
 * first product, which loads its valve time, minimum flow, nozzle count and meter constant into
 * the bound properties. Editing a watched value re-runs validation to enable Salvar. Saving writes
 * that product's parameters to the controller model, persists them, and then sends the edited
 * meter constant to that product's flow controller.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloControlador.DispositivosControlando.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;

namespace Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;

using Solribex.Presentation.View;
using Solribex.Presentation.View.UseCase;
using Solribex.Validation;

/// <summary>
/// Holds the per-product list state and the editable values for the selected product; every value
/// shown is for the product in ProdutoSelecionado.
/// </summary>
public class ModeloApresentacaoConfiguracaoDeFluxoDoOperador
    : ModeloApresentacaoControladorLiquidoIdentidade
{
    /// <summary>
    /// Captured first in OnRunStarting, before anything else reads it; it fixes both the product
    /// count and the controller kind.
    /// </summary>
    private IdentidadeTipoControladorPulverizacao identidadeTipoControladorPulverizacao;

    /// <summary>
    /// Ranges from 0 to 3; it bounds the loading loop in SetarPropriedades.
    /// </summary>
    private int quantidadeDeProdutos;

    /// <summary>
    /// A name's position in this list is the product index: 0, 1 and 2 select the P1, P2 and P3
    /// parameters and the matching theoretical component.
    /// </summary>
    public ObservableCollection<string> ListaDeProdutos { get; } = [];

    /// <summary>
    /// Filled in product order during loading, so an entry's index matches ListaDeProdutos only
    /// while every earlier product loaded.
    /// </summary>
    public ObservableCollection<ConfiguracaoControladorFluxoIncremental> ListaDeConfiguracoesIncremental { get; } = [];

    /// <summary>
    /// Used only when the controller is positional; it follows the same index rule as the
    /// incremental list.
    /// </summary>
    public ObservableCollection<ConfiguracaoControladorFluxo> ListaDeConfiguracoesPosicional { get; } = [];

    public ModeloApresentacaoConfiguracaoDeFluxoDoOperador(
        Bus bus,
        MessageDialog dialog,
        SynchronizationContext sync,
        NavigationController navigation,
        Factory<PresenterBase<
            ModeloApresentacaoConfiguracaoDeFluxoDoOperadorAvancado,
            IdentidadeTipoControladorPulverizacao,
            Void>> telaConfiguracoesAvancadas)
        : base(bus, dialog, sync, navigation)
    {
        // Both commands wrap the private async methods, so the view binds to them and never calls
        // the methods directly.
        ComandoSalvar = new SynchronizedCommand(SalvarConfiguracao);
        ComandoVoltar = new SynchronizedCommand(TaskComandoVoltar);
    }

    public ICommand ComandoSalvar
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    public ICommand ComandoVoltar
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Supplied from outside; when it is null a successful save shows no popup, because it is
    /// invoked with ?.
    /// </summary>
    public ICommand? ShowPopupSalvoComSucesso
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The change hook runs before PropertyChanged, so the product's values are already reloaded
    /// when the view reacts to the new selection.
    /// </summary>
    public string? ProdutoSelecionado
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnProdutoSelecionadoChanged();
            OnPropertyChanged();
        }
    }

    public string? InfoTipoAplicacao
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    public string? InfoTipoControle
    {
        get;
        set
        {
            if (string.Equals(field, value, StringComparison.Ordinal))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Display only: it is reloaded per product but never written back when saving.
    /// </summary>
    public float? InfoQtdBicos
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Filled once from the model's width, cast to float.
    /// </summary>
    public float InfoLarguraTrabalho
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Constante do fluxômetro (Constante K em Pulsos/L).
    /// <para>Indica quantos pulsos do fluxômetro são equivalentes a um volume de 1 Litro.</para>
    /// </summary>
    public float ConstanteFluxometro
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            // Each change re-runs ValidarParametrosInseridos, which may enable or disable Salvar.
            OnConstanteFluxometroChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Configuração do tempo de acionamento de válvula.
    /// </summary>
    public float? AcionamentoValvula
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnAcionamentoValvulaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Configuração da Velocidade teórica do modo de aplicação.
    /// </summary>
    public float? VelocidadeTeorica
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnVelocidadeTeoricaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Holds the minimum flow of the selected product only; SalvarConfiguracao writes it to the P1,
    /// P2 or P3 slot that matches the selection.
    /// </summary>
    public float? VazaoMinima
    {
        get;
        set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnVazaoMinimaChanged();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The entry of ListaDeConfiguracoesIncremental for the selected product; saving changes this
    /// same object's FlowmeterK before sending it.
    /// </summary>
    public ConfiguracaoControladorFluxoIncremental? ConfiguracaoIncrementalAtual
    {
        get;
        private set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The positional counterpart; saving changes its PulsosPorLitro before sending it.
    /// </summary>
    public ConfiguracaoControladorFluxo? ConfiguracaoPosicionalAtual
    {
        get;
        private set
        {
            if (Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Validation turns it on, and loading or a successful save turns it off, so it is true only
    /// after the operator makes a valid edit.
    /// </summary>
    public bool IsSalvarEnabled
    {
        get;
        set
        {
            if (field == value)
            {
                return;
            }

            field = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Order matters: the product list must exist before SetarPropriedades uses
    /// quantidadeDeProdutos, and the configurations must be loaded before the product is selected,
    /// because the selection reads them by index.
    /// </summary>
    protected override async Task OnRunStarting(IdentidadeTipoControladorPulverizacao input)
    {
        identidadeTipoControladorPulverizacao = input;

        await base.OnRunStarting(identidadeTipoControladorPulverizacao).WithSync();

        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));

        SetarListaDeProdutos();
        await SetarPropriedades().WithSync();
        // Setting the first product, or null when the list is empty, runs
        // OnProdutoSelecionadoChanged and loads that product's values.
        ProdutoSelecionado = ListaDeProdutos.FirstOrDefault();
        // Loading the values fires the validation hooks, which can enable Salvar; this resets it
        // so a freshly opened screen starts unchanged.
        IsSalvarEnabled = false;
    }

    private void SetarListaDeProdutos()
    {
        Requires.NotNull(ModeloControlador?.Parametros);

        ListaDeProdutos.Clear();

        // Example: TeoricoPosicionalDoisProdutos gives 2, so only P1 and P2 are listed; any
        // identity not named here gives 0 and lists no products.
        quantidadeDeProdutos = identidadeTipoControladorPulverizacao switch
        {
            IdentidadeTipoControladorPulverizacao.TeoricoIncrementalUmProduto => 1,
            IdentidadeTipoControladorPulverizacao.TeoricoIncrementalDoisProdutos => 2,
            IdentidadeTipoControladorPulverizacao.TeoricoIncrementalTresProdutos => 3,

            IdentidadeTipoControladorPulverizacao.TeoricoPosicionalUmProduto => 1,
            IdentidadeTipoControladorPulverizacao.TeoricoPosicionalDoisProdutos => 2,
            IdentidadeTipoControladorPulverizacao.TeoricoPosicionalTresProdutos => 3,

            _ => 0
        };

        if (quantidadeDeProdutos > 0)
        {
            // A blank or whitespace-only name falls back to the localized default label for that
            // slot.
            string nomeProduto = ModeloControlador.Parametros.NomeProdutoP1;

            ListaDeProdutos.Add(string.IsNullOrWhiteSpace(nomeProduto)
                ? StringsLiquido.Produto1
                : nomeProduto);
        }

        if (quantidadeDeProdutos > 1)
        {
            string nomeProduto = ModeloControlador.Parametros.NomeProdutoP2;

            ListaDeProdutos.Add(string.IsNullOrWhiteSpace(nomeProduto)
                ? StringsLiquido.Produto2
                : nomeProduto);
        }

        if (quantidadeDeProdutos > 2)
        {
            string nomeProduto = ModeloControlador.Parametros.NomeProdutoP3;

            ListaDeProdutos.Add(string.IsNullOrWhiteSpace(nomeProduto)
                ? StringsLiquido.Produto3
                : nomeProduto);
        }
    }

    /// <summary>
    /// Returns a display string that later code compares to decide the controller kind; an identity
    /// outside the six theoretical ones returns empty.
    /// </summary>
    private string ObterTipoControle()
    {
        if (identidadeTipoControladorPulverizacao == IdentidadeTipoControladorPulverizacao.TeoricoIncrementalUmProduto ||
            identidadeTipoControladorPulverizacao == IdentidadeTipoControladorPulverizacao.TeoricoIncrementalDoisProdutos ||
            identidadeTipoControladorPulverizacao == IdentidadeTipoControladorPulverizacao.TeoricoIncrementalTresProdutos)
        {
            return StringsLiquido.TipoControladorIncremental;
        }

        if (identidadeTipoControladorPulverizacao == IdentidadeTipoControladorPulverizacao.TeoricoPosicionalUmProduto ||
            identidadeTipoControladorPulverizacao == IdentidadeTipoControladorPulverizacao.TeoricoPosicionalDoisProdutos ||
            identidadeTipoControladorPulverizacao == IdentidadeTipoControladorPulverizacao.TeoricoPosicionalTresProdutos)
        {
            return StringsLiquido.TipoControladorPosicional;
        }

        return string.Empty;
    }

    private async Task<bool> AdicionarConfiguracaoNaLista(int indexProduto, IdentidadeDispositivo idDispositivo)
    {
        // Product 0, 1 and 2 map to components 1, 3 and 5; Requires rejects a missing component
        // before any request is sent.
        IdentidadeComponenteTeorico? idComponenteTeorico = ObterComponenteTeorico(indexProduto);

        Requires.NotNull(idComponenteTeorico, nameof(idComponenteTeorico));

        // The kind is taken from the InfoTipoControle string set by SetarPropriedades, so it must
        // be assigned before this runs.
        if (InfoTipoControle == StringsLiquido.TipoControladorIncremental)
        {
            ConfiguracaoControladorFluxoIncremental? novaConfiguracao = await ObterConfiguracaoControladorDeFluxoIncremental(idDispositivo, idComponenteTeorico).WithSync();

            if (novaConfiguracao is null)
            {
                await MessageDialog.ShowAsync(
                    StringsLiquido.ErroObtendoConfiguracao,
                    null,
                    EventLevel.Error);

                return false;
            }

            ListaDeConfiguracoesIncremental.Add(novaConfiguracao);

            // During the first load no product is selected yet, so this is null and the meter
            // constant is set later by OnProdutoSelecionadoChanged.
            if (ConfiguracaoIncrementalAtual is not null)
            {
                ConstanteFluxometro = ConfiguracaoIncrementalAtual.FlowmeterK;
            }
        }
        else if (InfoTipoControle == StringsLiquido.TipoControladorPosicional)
        {
            ConfiguracaoControladorFluxo? novaConfiguracao = await ObterConfiguracaoControladorDeFluxoPosicional(idDispositivo, idComponenteTeorico).WithSync();

            if (novaConfiguracao is null)
            {
                await MessageDialog.ShowAsync(
                    StringsLiquido.ErroObtendoConfiguracao,
                    null,
                    EventLevel.Error);

                return false;
            }

            ListaDeConfiguracoesPosicional.Add(novaConfiguracao);

            if (ConfiguracaoPosicionalAtual is not null)
            {
                ConstanteFluxometro = ConfiguracaoPosicionalAtual.PulsosPorLitro;
            }
        }
        else
        {
            await MessageDialog.ShowAsync(
                StringsLiquido.TipoControleInvalido,
                null,
                EventLevel.Error);

            return false;
        }

        return true;
    }

    private async Task<bool> SetarPropriedades()
    {
        Requires.NotNull(ModeloControlador?.Parametros);

        Requires.NotNull(ModeloControlador?.DispositivoControlando?.Identidade.IdentidadeDispositivo);

        InfoTipoAplicacao = StringsLiquido.Pulverizacao;
        // Largura.Value is read without a null check; only Parametros and the device identity are
        // checked above.
        InfoLarguraTrabalho = (float)ModeloControlador.Largura.Value;
        VelocidadeTeorica = ModeloControlador.Parametros.VelocidadeSimulada;
        // Starts from the P1 value; selecting a product replaces it with that product's own
        // minimum flow.
        VazaoMinima = ModeloControlador.Parametros.VazaoMinimoP1;

        InfoTipoControle = ObterTipoControle();

        // An unsupported identity stops loading here, because ObterTipoControle returned empty.
        Requires.NotNullOrWhiteSpace(InfoTipoControle, nameof(InfoTipoControle));

        IdentidadeDispositivo idDispositivo = ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo;

        // Stops at the first product that fails to load, so later products get no entry, and the
        // lists stay shorter than ListaDeProdutos.
        for (int indexProduto = 0; indexProduto < quantidadeDeProdutos; indexProduto++)
        {
            if (!await AdicionarConfiguracaoNaLista(indexProduto,idDispositivo).WithSync())
            {
                return false;
            }
        }

        return true;
    }

    private IdentidadeComponenteTeorico? ObterComponenteTeorico(int indexProduto)
    {
        // Only three indexes are mapped; any other index gives null, as does a missing device or
        // component.
        return indexProduto switch
        {
            0 => ModeloControlador?.DispositivoControlando?.ComponenteTeorico1?.Identidade,
            1 => ModeloControlador?.DispositivoControlando?.ComponenteTeorico3?.Identidade,
            2 => ModeloControlador?.DispositivoControlando?.ComponenteTeorico5?.Identidade,
            _ => null
        };
    }

    private async Task<ConfiguracaoControladorFluxoIncremental?> ObterConfiguracaoControladorDeFluxoIncremental(IdentidadeDispositivo idDispositivo, IdentidadeComponenteTeorico idComponenteTeorico)
    {
        var result = await Bus
            .Send(new ObterControladorFluxoIncrementalTeorico(idDispositivo, idComponenteTeorico))
            .WithSync();

        // The controller is used only when TryGetValue succeeds and returns a non-null value; the
        // warnings out value is discarded.
        if (!result.TryGetValue(out ControladorFluxoIncrementalTeorico? controladorTeorico, out AvisosControladorFluxoIncrementalTeorico _) || controladorTeorico is null)
        {
            await MessageDialog.ShowAsync(
                StringsLiquido.ErroObtendoConfiguracao,
                null,
                EventLevel.Error);

            return null;
        }

        // The screen keeps and edits the result of Clone, not the object the bus returned.
        return controladorTeorico.Configuracao.Clone();
    }

    private async Task<ConfiguracaoControladorFluxo?> ObterConfiguracaoControladorDeFluxoPosicional(IdentidadeDispositivo idDispositivo, IdentidadeComponenteTeorico idComponenteTeorico)
    {
        var result = await Bus
            .Send(new ObterControladorFluxoTeorico(idDispositivo, idComponenteTeorico))
            .WithSync();

        // Same rule as the incremental request: a failed result or a null controller shows the
        // error and returns null.
        if (!result.TryGetValue(out ControladorFluxoTeorico? controladorTeorico, out AvisosControladorFluxoTeorico _) || controladorTeorico is null)
        {
            await MessageDialog.ShowAsync(
                    StringsLiquido.ErroObtendoConfiguracao,
                    null,
                    EventLevel.Error);

            return null;
        }

        return controladorTeorico.Configuracao.Clone();
    }

    private async Task SalvarConfiguracao()
    {
        Requires.NotNull(ModeloControlador, nameof(ModeloControlador));
        Requires.NotNull(ProdutoSelecionado, nameof(ProdutoSelecionado));

        // The simulated speed is shared by all products, so it is written before the product index
        // is checked.
        ModeloControlador.ParametrosEditaveis.VelocidadeSimulada = VelocidadeTeorica.GetValueOrDefault();

        // IndexOf matches by exact name and returns the first match, so two products with the same
        // name both map to the first index.
        int indexProdutoSelecionado = ListaDeProdutos.IndexOf(ProdutoSelecionado);

        // A name no longer in the list ends the save silently, leaving the speed written to
        // ParametrosEditaveis but not persisted.
        if (indexProdutoSelecionado < 0)
        {
            return;
        }

        // Example: index 1 writes TempoAberturaValvulaP2 and VazaoMinimoP2; a null field is stored
        // as 0 through GetValueOrDefault.
        switch (indexProdutoSelecionado)
        {
            case 0:
                ModeloControlador!.ParametrosEditaveis.TempoAberturaValvulaP1 = AcionamentoValvula.GetValueOrDefault();
                ModeloControlador!.ParametrosEditaveis.VazaoMinimoP1 = VazaoMinima.GetValueOrDefault();
                break;

            case 1:
                ModeloControlador!.ParametrosEditaveis.TempoAberturaValvulaP2 = AcionamentoValvula.GetValueOrDefault();
                ModeloControlador!.ParametrosEditaveis.VazaoMinimoP2 = VazaoMinima.GetValueOrDefault();
                break;

            case 2:
                ModeloControlador!.ParametrosEditaveis.TempoAberturaValvulaP3 = AcionamentoValvula.GetValueOrDefault();
                ModeloControlador!.ParametrosEditaveis.VazaoMinimoP3 = VazaoMinima.GetValueOrDefault();
                break;
        }

        // The controller model is persisted first; the flow controller is only sent its
        // configuration when this succeeds.
        bool result = await ModeloControlador!.SalvarConfiguracao().WithSync();
        // Resolved even when the model save failed, because the failure check below also tests it
        // for null.
        IdentidadeComponenteTeorico? idComponenteTeorico = ObterComponenteTeorico(indexProdutoSelecionado);

        if (result && idComponenteTeorico is not null)
        {
            if (InfoTipoControle == StringsLiquido.TipoControladorIncremental)
            {
                // The &= keeps result false if either save step failed.
                result &= await SalvarConfiguracaoControladorFluxoIncremental(idComponenteTeorico).WithSync();
            }
            else if (InfoTipoControle == StringsLiquido.TipoControladorPosicional)
            {
                result &= await SalvarConfiguracaoControladorFluxoPosicional(idComponenteTeorico).WithSync();
            }
            else
            {
                await MessageDialog.ShowAsync(
                        StringsLiquido.TipoControleInvalido,
                        null,
                        EventLevel.Error);
            }
        }

        // A failed save, and a flow controller that refuses the constant, keep Salvar enabled, so
        // the operator can retry without editing again.
        if (!result || idComponenteTeorico is null)
        {
            await MessageDialog.ShowAsync(
                    StringsLiquido.ErroSalvar,
                    null,
                    EventLevel.Error);

            IsSalvarEnabled = true;

            return;
        }

        // Turning Salvar off marks the values as matching what was saved until the next edit.
        IsSalvarEnabled = false;
        ShowPopupSalvoComSucesso?.Execute(null);
    }

    private async Task<bool> SalvarConfiguracaoControladorFluxoIncremental(IdentidadeComponenteTeorico idComponenteTeorico)
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando?.Identidade);
        Requires.NotNull(ConfiguracaoIncrementalAtual, nameof(ConfiguracaoIncrementalAtual));

        // The current product's configuration takes the on-screen constant just before sending, so
        // an unsaved edit only changes this object when Salvar is pressed.
        ConfiguracaoIncrementalAtual.FlowmeterK = ConstanteFluxometro;

        var result = await Bus.Send(
                    new ConfigurarControladorFluxoIncrementalTeorico(
                        ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        idComponenteTeorico,
                        ConfiguracaoIncrementalAtual)).WithSync();

        // Success means the device reports no warnings; any other warning value counts as failure.
        return result == AvisosControladorFluxoIncrementalTeorico.Nenhum;
    }

    private async Task<bool> SalvarConfiguracaoControladorFluxoPosicional(IdentidadeComponenteTeorico idComponenteTeorico)
    {
        Requires.NotNull(ModeloControlador?.DispositivoControlando?.Identidade);
        Requires.NotNull(ConfiguracaoPosicionalAtual, nameof(ConfiguracaoPosicionalAtual));

        // In the positional configuration the meter constant is stored as pulses per litre.
        ConfiguracaoPosicionalAtual.PulsosPorLitro = ConstanteFluxometro;

        var result = await Bus.Send(
                    new ConfigurarControladorFluxoTeorico(
                        ModeloControlador.DispositivoControlando.Identidade.IdentidadeDispositivo,
                        idComponenteTeorico,
                        ConfiguracaoPosicionalAtual))
            .WithSync();

        // Same rule: only a Nenhum result counts as a successful save.
        return result == AvisosControladorFluxoTeorico.Nenhum;
    }

    private void ValidarParametrosInseridos()
    {
        // A null nullable value compares false here, so an empty field does not disable Salvar by
        // itself; for example, a null AcionamentoValvula passes, while -1 fails.
        if (AcionamentoValvula < 0)
        {
            IsSalvarEnabled = false;

            return;
        }

        if (VelocidadeTeorica < 0)
        {
            IsSalvarEnabled = false;

            return;
        }

        // The meter constant must be strictly positive, while valve time and speed may be 0; for
        // example, a constant of 0 disables Salvar.
        if (ConstanteFluxometro <= 0)
        {
            IsSalvarEnabled = false;

            return;
        }

        if (VazaoMinima <= 0)
        {
            IsSalvarEnabled = false;

            return;
        }

        // Reached only when no check failed, so any single invalid value keeps Salvar off.
        IsSalvarEnabled = true;
    }
    private void OnConstanteFluxometroChanged()
    {
        // Each of the four edit hooks calls this same validation, so the order the operator fills
        // fields in does not matter.
        ValidarParametrosInseridos();
    }

    private void OnAcionamentoValvulaChanged()
    {
        ValidarParametrosInseridos();
    }

    private void OnVelocidadeTeoricaChanged()
    {
        ValidarParametrosInseridos();
    }

    private void OnVazaoMinimaChanged()
    {
        ValidarParametrosInseridos();
    }

    /// <summary>
    /// Loads the values of the newly selected product. A product whose configuration did not load
    /// in SetarPropriedades has no entry in the configuration list and gets no configuration.
    /// </summary>
    private void OnProdutoSelecionadoChanged()
    {
        if (ProdutoSelecionado is null || ModeloControlador?.Parametros is null)
        {
            return;
        }

        // Speed is shared by all products, so each switch reloads the stored value and drops any
        // unsaved speed edit.
        VelocidadeTeorica = ModeloControlador.Parametros.VelocidadeSimulada;

        int indexProdutoSelecionado = ListaDeProdutos.IndexOf(ProdutoSelecionado);

        // Only the list index links the name to the configuration and the P1 to P3 parameters.
        if (indexProdutoSelecionado < 0)
        {
            return;
        }

        if (InfoTipoControle == StringsLiquido.TipoControladorIncremental)
        {
            ConfiguracaoIncrementalAtual = ListaDeConfiguracoesIncremental.ElementAtOrDefault(indexProdutoSelecionado);
            // ElementAtOrDefault gives null past the end of the list, and the constant then shows
            // 0.
            ConstanteFluxometro = ConfiguracaoIncrementalAtual?.FlowmeterK ?? 0;
        }
        else if(InfoTipoControle == StringsLiquido.TipoControladorPosicional)
        {
            ConfiguracaoPosicionalAtual = ListaDeConfiguracoesPosicional.ElementAtOrDefault(indexProdutoSelecionado);
            // Same fallback for the positional list: a missing entry shows a constant of 0.
            ConstanteFluxometro = ConfiguracaoPosicionalAtual?.PulsosPorLitro ?? 0;
        }

        // Index 0 to 2 loads the matching P parameters.
        switch (indexProdutoSelecionado)
        {
            case 0:
                AcionamentoValvula = ModeloControlador?.Parametros.TempoAberturaValvulaP1;
                InfoQtdBicos = ModeloControlador?.Parametros.QuantidadeDeBicosP1;
                VazaoMinima = ModeloControlador?.Parametros.VazaoMinimoP1;
                break;

            case 1:
                AcionamentoValvula = ModeloControlador?.Parametros.TempoAberturaValvulaP2;
                InfoQtdBicos = ModeloControlador?.Parametros.QuantidadeDeBicosP2;
                VazaoMinima = ModeloControlador?.Parametros.VazaoMinimoP2;
                break;

            case 2:
                AcionamentoValvula = ModeloControlador?.Parametros.TempoAberturaValvulaP3;
                InfoQtdBicos = ModeloControlador?.Parametros.QuantidadeDeBicosP3;
                VazaoMinima = ModeloControlador?.Parametros.VazaoMinimoP3;
                break;

            // Any other index clears the per-product fields.
            default:
                AcionamentoValvula = null;
                InfoQtdBicos = null;
                VazaoMinima = null;
                break;
        }

        // The setters above run validation and may have enabled Salvar; switching products alone
        // never leaves it enabled.
        IsSalvarEnabled = false;
    }
}
