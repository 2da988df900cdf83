/*
 * Exercises the liquid controller's configuration screens against an in-memory machine. Each test
 * builds a Maquina, wraps it in Telas, opens one screen model for a controller type, then sets
 * properties and runs commands as an operator would. Results are read back from three places: the
 * registry under maquina.Cadastro, the device components under maquina.Eletronica, and the popups
 * and dialogs that Telas records. Every test disposes its machine through a using declaration, and
 * a few register their own bus handlers to force a failed read or save.
 */
using Solribex.Framework.Aplicacao.Messaging;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.DependencyInversion;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental;
using Solribex.Maquina.Embarcado.ComponentesTeorico.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Mathematics.Model.Dimensions;
using ControladorLiquido.Tests.Controladores;
using static ControladorLiquido.Tests.Controladores.Maquina;
using static ControladorLiquido.Tests.Telas.Telas;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador.IdentidadeTipoControladorPulverizacao;

namespace ControladorLiquido.Tests.Telas;

public class ConfiguracaoTests
{
    /// <summary>The example's machine with plain flow controllers in the product slots.</summary>
    private static readonly Solribex.Maquina.Cadastro.ArquivoMaquina Posicional = Arquivo with { Slots = Arquivo.Slots with { Componentes = [null, 60, 34, 61, 35, 62, 36] } };

    /// <summary>
    /// Theoretical component identities under which the registry keeps per-product flow settings;
    /// the tests read the first product's settings from 102, just as the third product's are read
    /// from 106 further down.
    /// </summary>
    private static readonly IdentidadeComponenteTeorico Slot1 = new(102), Slot3 = new(104);

    [Fact]
    public void RegistroResolveCadaTipoRegistrado()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);

        // Each registration declared by the presentation layer must resolve from the screens'
        // container, and Assert.IsType rejects a derived type, so every registration has to map to
        // an instance of exactly its own type.
        foreach (var registro in new LiquidoControladorModeloApresentacaoContainerRegistration().Registrations)
            Assert.IsType(registro.Tipo, telas.Container.Resolve(registro.Tipo));
    }

    [Fact]
    public async Task ConfiguracaoControladorFluxoCarregaSalvaLeEEscreveNaEletronica()
    {
        // The Posicional file puts flow controllers 60, 61 and 62 in the product slots, so the
        // first product's device is component 60.
        using var maquina = new Maquina(Posicional);
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoControladorFluxo, Tipo>(Tipo.Produto3Posicional);

        Assert.Equal(["Herbicida", "Fungicida", "Adjuvante"], tela.Produtos);
        Assert.Equal((10f, 90f), (tela.PotenciaMinimo, tela.PotenciaMaximo));
        // Nothing has been edited yet, so calibration stays disabled until a value differs from
        // the one loaded.
        Assert.False(tela.HabilitarCalibracao);

        tela.PotenciaMinimo = 15;
        Assert.True(tela.HabilitarCalibracao);
        // Calibration stores the edited minimum in the registry under the first product's
        // theoretical identity and raises the calibration popup.
        await Executar(tela.ComandoCalibrarFluxo);
        Assert.Equal(new Percent(15), maquina.Cadastro.ConfiguracaoFluxo(Slot1).PotenciaMinima);
        Assert.Contains("ShowPopupCalibrar", telas.Popups);

        tela.PotenciaMaximo = 88;
        // ComandoAlterarReal sends both limits to the device itself: the 15 saved above and the 88
        // that was never calibrated.
        await Executar(tela.ComandoAlterarReal);
        var real = maquina.Eletronica.Componente<ControladorFluxo>(new(60))!.Configuracao;
        Assert.Equal((new Percent(15), new Percent(88)), (real.PotenciaMinima, real.PotenciaMaxima));

        // Switching to the second product loads its own stored pulses per litre, 500.
        tela.ProdutoSelecionado = tela.Produtos[1];
        Assert.Equal(500f, tela.ConfiguracaoControladorFluxo.PulsosPorLitro);
        // ComandoObterReal replaces the stored value with the one the device reports, 1.
        await Executar(tela.ComandoObterReal);
        Assert.Equal(1f, tela.ConfiguracaoControladorFluxo.PulsosPorLitro);
    }

    [Fact]
    public async Task ConfiguracaoControladorFluxoValidaFaixaERestaura()
    {
        using var maquina = new Maquina(Posicional);
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoControladorFluxo, Tipo>(Tipo.Produto1Posicional);

        // 95 lies above the loaded maximum of 90, so calibration is refused; a negative minimum
        // also keeps restore disabled, even though it differs from what is stored.
        tela.PotenciaMinimo = 95;
        Assert.False(tela.HabilitarCalibracao);
        tela.PotenciaMinimo = -1;
        Assert.False(tela.HabilitarRestaurar);

        tela.PotenciaMinimo = 20;
        await Executar(tela.ComandoCalibrarFluxo);
        // An edit made on the configuration object directly, rather than through the screen
        // property, also counts as a change that restore can undo.
        tela.ConfiguracaoControladorFluxo.PotenciaMaxima = new Percent(80);
        Assert.True(tela.HabilitarRestaurar);
        // Restore runs with RealizarRestauracao set and goes back to the last saved values: the
        // maximum returns to 90, while the minimum stays at the 20 calibrated above.
        tela.RealizarRestauracao = true;
        await Executar(tela.ComandoRestaurar);

        Assert.Equal(new Percent(90), tela.ConfiguracaoControladorFluxo.PotenciaMaxima);
        Assert.Equal(20f, tela.PotenciaMinimo);
        // Once the shown values match the stored ones again, there is nothing left to restore.
        Assert.False(tela.HabilitarRestaurar);

        // Changing PotenciaMaximo enables restore again, and the second restore brings back the
        // stored 90.
        tela.PotenciaMaximo = 70;
        Assert.True(tela.HabilitarRestaurar);
        await Executar(tela.ComandoRestaurar);
        Assert.Equal(90f, tela.PotenciaMaximo);
    }

    [Fact]
    public async Task ConfiguracaoControladorFluxoIncrementalCarregaValidaSalvaETrocaProduto()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoControladorFluxoIncremental, Tipo>(Tipo.Produto3Incremental);

        Assert.Equal(3, tela.Produtos.Count);
        // The first product's flow controller allows up to 60 L/min.
        Assert.Equal(60f, tela.ConfiguracaoControladorFluxoIncremental.LpmSetPointMax);

        // A minimum set point of 70, above the 60 maximum, blocks calibration, and so does a
        // minimum duty of 95; both values must sit inside their ranges before calibration is
        // enabled.
        tela.ConfiguracaoControladorFluxoIncremental.LpmSetPointMin = 70;
        Assert.False(tela.HabilitarCalibracao);
        tela.ConfiguracaoControladorFluxoIncremental.LpmSetPointMin = 5;
        tela.ConfiguracaoControladorFluxoIncremental.DutyMin = 95;
        Assert.False(tela.HabilitarCalibracao);
        tela.ConfiguracaoControladorFluxoIncremental.DutyMin = 20;
        Assert.True(tela.HabilitarCalibracao);

        // Calibration stores the set point in the registry; ComandoAlterarReal then sends the duty
        // to device 50, the first product's incremental flow controller in the default file.
        await Executar(tela.ComandoCalibrarFluxo);
        Assert.Equal(5f, maquina.Cadastro.ConfiguracaoFluxoIncremental(Slot1).LpmSetPointMin);
        await Executar(tela.ComandoAlterarReal);
        Assert.Equal(20f, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Configuracao.DutyMin);

        // An invalid flow range left on product 1 does not hold back a valid edit of product 2.
        tela.ConfiguracaoControladorFluxoIncremental.LpmSetPointMin = 70;
        tela.ProdutoSelecionado = tela.Produtos[1];
        // The second product loads its own maximum of 30 L/min, and its valid duty edit enables
        // calibration on its own.
        Assert.Equal(30f, tela.ConfiguracaoControladorFluxoIncremental.LpmSetPointMax);
        tela.ConfiguracaoControladorFluxoIncremental.DutyMax = 85;
        Assert.True(tela.HabilitarCalibracao);
        // Restore discards the unsaved 25 and shows the stored 30 again.
        tela.ConfiguracaoControladorFluxoIncremental.LpmSetPointMax = 25;
        tela.RealizarRestauracao = true;
        await Executar(tela.ComandoRestaurar);
        Assert.Equal(30f, tela.ConfiguracaoControladorFluxoIncremental.LpmSetPointMax);
    }

    [Fact]
    public async Task FluxoDoOperadorCarregaValidaESalva()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        // This screen works on theoretical controller settings and machine parameters for one
        // product at a time, starting with the first.
        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoDeFluxoDoOperador, Tipo>(Tipo.TeoricoIncrementalTresProdutos);

        Assert.Equal("Incremental", tela.InfoTipoControle);
        Assert.Equal(12f, tela.InfoLarguraTrabalho);
        // The first product's constant is 600 and the third's is 400, each loaded when that
        // product is selected.
        Assert.Equal(600f, tela.ConstanteFluxometro);

        tela.ProdutoSelecionado = tela.ListaDeProdutos[2];
        Assert.Equal(400f, tela.ConstanteFluxometro);
        Assert.Equal(1f, tela.VazaoMinima);

        // A zero constant, a zero minimum flow and a negative valve time each keep save disabled;
        // save enables only once all three are valid.
        tela.ConstanteFluxometro = 0;
        Assert.False(tela.IsSalvarEnabled);
        tela.VazaoMinima = 0;
        Assert.False(tela.IsSalvarEnabled);
        tela.VazaoMinima = 1.5f;
        tela.AcionamentoValvula = -1;
        Assert.False(tela.IsSalvarEnabled);
        tela.AcionamentoValvula = 3;
        tela.ConstanteFluxometro = 420;
        Assert.True(tela.IsSalvarEnabled);

        // Saving writes the minimum flow and valve time into the third product's parameters and
        // the constant into its theoretical flow controller, 106.
        await Executar(tela.ComandoSalvar);
        Assert.Equal(1.5f, maquina.Cadastro.Configuracao.Parametros.VazaoMinimoP3);
        Assert.Equal(3f, maquina.Cadastro.Configuracao.Parametros.TempoAberturaValvulaP3);
        Assert.Equal(420f, maquina.Cadastro.ConfiguracaoFluxoIncremental(new IdentidadeComponenteTeorico(106)).FlowmeterK);
        Assert.Contains("ShowPopupSalvoComSucesso", telas.Popups);

        // A flow controller that refuses the constant is a failed save.
        maquina.Bus.RegisterHandler<ConfigurarControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>(_ => AvisosControladorFluxoIncrementalTeorico.NaoEncontrado);
        // With the handler above answering NaoEncontrado, saving a new constant of 430 shows an
        // error, adds no second success popup and leaves save enabled for another try.
        tela.ConstanteFluxometro = 430;
        await Executar(tela.ComandoSalvar);
        Assert.Contains("Erro ao salvar.", telas.Dialogos);
        Assert.Single(telas.Popups, "ShowPopupSalvoComSucesso");
        Assert.True(tela.IsSalvarEnabled);
    }

    [Fact]
    public async Task FluxoDoOperadorAbreSemAConfiguracaoDoControladorDeFluxo()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        // The read of the theoretical flow controller is answered with a failure before the screen
        // opens.
        maquina.Bus.RegisterHandler<ObterControladorFluxoIncrementalTeorico, Result<ControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>>(
            _ => Result<ControladorFluxoIncrementalTeorico, AvisosControladorFluxoIncrementalTeorico>.Falha(AvisosControladorFluxoIncrementalTeorico.NaoEncontrado));

        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoDeFluxoDoOperador, Tipo>(Tipo.TeoricoIncrementalUmProduto);

        // The screen still opens: it shows the error, selects the first product and leaves the
        // constant at 0.
        Assert.Contains("Erro ao obter a configuração.", telas.Dialogos);
        Assert.Equal(tela.ListaDeProdutos[0], tela.ProdutoSelecionado);
        Assert.Equal(0f, tela.ConstanteFluxometro);
    }

    [Fact]
    public async Task FluxoDoOperadorMostraOsBicosDeCadaProduto()
    {
        // Only the second and third products' nozzle counts change, to 30 and 36, so each
        // selection has to show its own count.
        using var maquina = new Maquina(Arquivo with { Parametros = Parametros(p => (p.QuantidadeDeBicosP2, p.QuantidadeDeBicosP3) = (30, 36)) });
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoDeFluxoDoOperador, Tipo>(Tipo.TeoricoPosicionalTresProdutos);

        Assert.Equal("Posicional", tela.InfoTipoControle);
        tela.ProdutoSelecionado = tela.ListaDeProdutos[1];
        Assert.Equal(30f, tela.InfoQtdBicos);
        tela.ProdutoSelecionado = tela.ListaDeProdutos[2];
        Assert.Equal(36f, tela.InfoQtdBicos);
        // The positional screen loads the same constant of 400 for the third product as the
        // incremental one does.
        Assert.Equal(400f, tela.ConstanteFluxometro);
    }

    [Fact]
    public async Task FluxoDoOperadorAvancadoSalvaRetornoEInversaoPorProduto()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoDeFluxoDoOperadorAvancado, Tipo>(Tipo.TerraPresencaDupla);

        // The two-product type lists two products, and the flags set below belong to the second
        // one.
        Assert.Equal(2, tela.ListaDeProdutos.Count);
        tela.ProdutoSelecionado = tela.ListaDeProdutos[1];
        tela.RetornoCalibrado = true;
        tela.InverterValvula = true;
        Assert.True(tela.IsSalvarEnabled);
        await Executar(tela.ComandoSalvar);

        var parametros = maquina.Cadastro.Configuracao.Parametros;
        // Only the second product's parameters change; the first product's return flag stays
        // false.
        Assert.Equal((true, true, false), (parametros.RetornoCalibradoP2, parametros.InverterValvulaP2, parametros.RetornoCalibradoP1));
    }

    [Fact]
    public async Task TanqueValidaNomeCapacidadeEAlarmeESalva()
    {
        // The third product's tank capacity is cleared so that the default can be checked.
        using var maquina = new Maquina(Arquivo with { Parametros = Parametros(p => p.TanqueP3 = null) });
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoConfiguracaoDoTanque, Tipo>(Tipo.TerraPresencaTripla);

        Assert.Equal(3, tela.DadosCapacidadeCollection.Count);
        var linha = tela.DadosCapacidadeCollection[1];
        // The alarm level shown is 10% of the capacity: 60 L of 600.
        Assert.Equal((600f, 60f), (linha.CapacidadeDoTanque, linha.LtNivelAlarme));
        // An unset capacity shows 1000 L, and the alarm level comes from it.
        Assert.Equal((1000f, 100f), (tela.DadosCapacidadeCollection[2].CapacidadeDoTanque, tela.DadosCapacidadeCollection[2].LtNivelAlarme));

        // An alarm equal to the 600 L capacity is rejected, and so is an empty name.
        linha.LtNivelAlarme = 600;
        Assert.False(tela.IsSalvarEnabled);
        linha.LtNivelAlarme = 120;
        linha.NomeProduto = "";
        Assert.False(tela.IsSalvarEnabled);
        // A blank name is saved as the default one.
        linha.NomeProduto = " ";
        Assert.True(tela.IsSalvarEnabled);
        await Executar(tela.ComandoSalvar);

        var parametros = maquina.Cadastro.Configuracao.Parametros;
        // The 120 L alarm is stored as a percentage of the 600 L tank: 120 / 600 = 20%.
        Assert.Equal(("Produto 2", 600f, 20f), (parametros.NomeProdutoP2, parametros.TanqueP2, parametros.PorcentagemNivelTanqueP2));
    }
}
