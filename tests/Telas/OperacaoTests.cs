/*
 * Drives the operation screens (tank filling and the incremental and positional spray simulations)
 * through a controller model instead of a controller type. The Abrir helper builds the machine,
 * fetches its spraying controller without starting it and opens the screen on that controller; the
 * caller owns the returned machine and disposes it. The checks read what reaches the devices:
 * valve outputs through Aberta, flow targets and power on the flow controller components, and
 * doses computed back from simulated flow readings.
 */
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using ControladorLiquido.Tests.Controladores;
using static ControladorLiquido.Tests.Controladores.Maquina;
using static ControladorLiquido.Tests.Telas.Telas;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador.IdentidadeTipoControladorPulverizacao;

namespace ControladorLiquido.Tests.Telas;

public class OperacaoTests
{
    /// <summary>
    /// Returns the machine undisposed, and each test takes ownership of it with a using
    /// declaration.
    /// </summary>
    private static async Task<(Maquina, Telas, T)> Abrir<T>(Tipo tipo, Solribex.Maquina.Cadastro.ArquivoMaquina? arquivo = null) where T : Solribex.Presentation.View.ModeloApresentacaoBase<ModeloControladorPulverizacao>
    {
        var maquina = new Maquina(arquivo);
        var telas = new Telas(maquina);
        var controlador = await maquina.Controlador(tipo, iniciar: false);
        return (maquina, telas, await telas.Abrir<T, ModeloControladorPulverizacao>(controlador));
    }

    /// <summary>
    /// A valve counts as open when its H-bridge output's command has Horario set; the output must
    /// exist, or the null-forgiving access throws.
    /// </summary>
    private static bool Aberta(Maquina maquina, int saida) => maquina.Eletronica.Componente<SaidaPonteH>(new(saida))!.Comando.Horario;

    [Fact]
    public async Task AbastecerTanqueCarregaLinhasAbasteceEAvisaTanquesCheios()
    {
        // Tanks start at 1500, 600 and 20 L.
        var (maquina, telas, tela) = await Abrir<ModeloApresentacaoAbastecerTanque>(Tipo.Produto3Incremental, Arquivo with { NiveisTanque = [1500, 600, 20] });
        using var _ = maquina;

        Assert.Equal(["Herbicida", "Fungicida", "Adjuvante"], tela.ProdutosTanque!.Select(p => p.Nome));
        Assert.Equal(1500f, tela.ProdutosTanque![0].TanqueAtualEmLitros);

        tela.ProdutosTanque[0].Selecionado = true;
        // A selected row with no amount keeps filling disabled, and entering an amount enables it.
        Assert.True(tela.DesabilitarAbastecer);
        tela.ProdutosTanque[0].Abastecer = 2500;
        Assert.False(tela.DesabilitarAbastecer);
        tela.ProdutosTanque[0].Abastecer = 1800;
        tela.ProdutosTanque[1].Selecionado = true;
        tela.ProdutosTanque[2].Selecionado = true;

        await Executar(tela.ComandoAbastecer);

        // The indicators live on the screen's controller model, which is reached here through its
        // ModeloControlador property by reflection.
        var controlador = (ModeloControladorPulverizacao)typeof(ModeloApresentacaoAbastecerTanque).GetProperty("ModeloControlador")!.GetValue(tela)!;
        // After filling, the first tank reads the 1800 entered, the second stays at 600 and the
        // third reads 300; the dialog names the second product but not the first, and the
        // selections are cleared.
        Assert.Equal(((float?)1800, (float?)600, (float?)300), (controlador.Indicadores.NivelTanqueP1, controlador.Indicadores.NivelTanqueP2, controlador.Indicadores.NivelTanqueP3));
        Assert.Contains("SistemaAbastecido", maquina.Alarmes);
        Assert.Contains("ShowPopupAbastecer", telas.Popups);
        Assert.Contains("Fungicida", telas.Dialogos);
        Assert.DoesNotContain("Herbicida", telas.Dialogos);
        Assert.False(tela.ProdutosTanque[0].Selecionado);
    }

    [Fact]
    public async Task SimulacaoIncrementalLigaValvulasFluxoEDoseDasLeituras()
    {
        var (maquina, telas, tela) = await Abrir<ModeloApresentacaoSimulacaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;
        // Simulated speed starts at 12 km/h, and the flow controller's set points are 60 and 2
        // L/min.
        Assert.Equal(12f, tela.VelocidadeSimulada);
        Assert.Equal((60f, 2f), (tela.ProdutoSelecionado.LpmSetPointMax!.Value, tela.ProdutoSelecionado.LpmSetPointMin!.Value));

        tela.NovaDoseTeorica = 100;
        await Executar(tela.ComandoAlterarDose);
        await Executar(tela.ComandoAlterarStatusTodasSecoes);

        Assert.True(tela.Status);
        Assert.True(Aberta(maquina, 34));
        Assert.All(new[] { 30, 31, 32, 33 }, s => Assert.True(Aberta(maquina, s)));
        // 100 L/ha over 12 m at 12 km/h: 24 L/min.
        Assert.Equal(24f, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando.LitrosPorMinuto!.Value, 3);

        // A reading of 26.4 L/min against the 24 L/min target gives a real dose of 100 × 26.4 / 24
        // = 110 L/ha, a dose error of 10.
        await maquina.Fluxo(50, 26.4f);
        Assert.Equal(110f, tela.ProdutoSelecionado.DoseReal, 2);
        Assert.Equal(10f, tela.ProdutoSelecionado.ErroDaDose, 2);

        // Section "0" drives output 33; with one of the four sections shut, the target falls by a
        // quarter, from 24 to 18 L/min.
        await Executar(tela.ComandoAlterarStatusSecao, "0");
        Assert.False(Aberta(maquina, 33));
        Assert.Equal(18f, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando.LitrosPorMinuto!.Value, 3);

        // Toggling again shuts every section and the general valve 34.
        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        Assert.False(Aberta(maquina, 34));
        Assert.All(new[] { 30, 31, 32 }, s => Assert.False(Aberta(maquina, s)));
    }

    [Fact]
    public async Task SimulacaoLimitaVelocidadeEConfereVazoesComOsSetPoints()
    {
        var (maquina, telas, tela) = await Abrir<ModeloApresentacaoSimulacaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;

        // Speed is capped at 99.9 and floored at 0, and the step buttons turn off at each end.
        tela.VelocidadeSimulada = 99.8f;
        await Executar(tela.ComandoIncrementarVelocidade);
        Assert.Equal(99.9f, tela.VelocidadeSimulada);
        Assert.False(tela.HabilitaIncrementoVelocidade);
        tela.VelocidadeSimulada = 0.2f;
        await Executar(tela.ComandoDecrementarVelocidade);
        Assert.Equal(0f, tela.VelocidadeSimulada);
        Assert.False(tela.HabilitaDecrementoVelocidade);

        // The maximum may not pass the flow controller's 60 L/min, nor fall under the product's minimum.
        tela.NovaVazaoMaxima = 70;
        // 70 is rejected with a dialog and the maximum keeps its 40; 3, below the product's
        // minimum of 4, cannot even be submitted.
        await Executar(tela.ComandoAlterarVazaoMaxima);
        Assert.Equal(40f, tela.ProdutoSelecionado.VazaoMaxima);
        Assert.Contains("Vazão fora do limite", telas.Dialogos);
        tela.NovaVazaoMaxima = 3;
        Assert.False(tela.HabilitaDefinirVazaoMaxima);
        tela.NovaVazaoMaxima = 50;
        Assert.True(tela.HabilitaDefinirVazaoMaxima);
        await Executar(tela.ComandoAlterarVazaoMaxima);
        Assert.Equal(50f, tela.ProdutoSelecionado.VazaoMaxima);

        // A minimum of 1 is not applied and 4 remains, while 6 is accepted.
        tela.NovaVazaoMinima = 1;
        await Executar(tela.ComandoAlterarVazaoMinima);
        Assert.Equal(4f, tela.ProdutoSelecionado.VazaoMinima);
        tela.NovaVazaoMinima = 6;
        await Executar(tela.ComandoAlterarVazaoMinima);
        Assert.Equal(6f, tela.ProdutoSelecionado.VazaoMinima);

        // Saving asks for confirmation: the queued answer "n" keeps the stored 4, and "s" writes
        // 6.
        telas.Responder("n");
        await Executar(tela.ComandoSalvarVazaoMinima);
        Assert.Equal(4f, maquina.Cadastro.Configuracao.Parametros.VazaoMinimoP1);
        telas.Responder("s");
        await Executar(tela.ComandoSalvarVazaoMinima);
        Assert.Equal(6f, maquina.Cadastro.Configuracao.Parametros.VazaoMinimoP1);
    }

    [Fact]
    public async Task SimulacaoManualEnviaPotencia()
    {
        var (maquina, telas, tela) = await Abrir<ModeloApresentacaoSimulacaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;
        await Executar(tela.ComandoAlterarStatusTodasSecoes);

        // In manual mode, pressing increment sends the device a power and no flow target.
        tela.Manual = true;
        Assert.True(tela.HabilitaIncrementoPotencia);
        tela.IncrementarPotenciaPressionado = true;

        var comando = maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando;
        Assert.True(comando.Potencia!.Value.Value > 0);
        Assert.Null(comando.LitrosPorMinuto);
    }

    [Fact]
    public async Task ValvulaGeralQueNaoRespondeDesligaOProduto()
    {
        // Without component 34 the general valve cannot answer, so switching on marks the product
        // as not communicating, leaves the status off and shows a dialog.
        var (maquina, telas, tela) = await Abrir<ModeloApresentacaoSimulacaoIncremental>(Tipo.Produto1Incremental,
            Arquivo with { Componentes = Arquivo.Componentes.Where(c => c.Id != 34).ToArray() });
        using var _ = maquina;

        await Executar(tela.ComandoAlterarStatusTodasSecoes);

        Assert.True(tela.ProdutoSelecionado.SemComunicacao);
        Assert.False(tela.Status);
        Assert.Contains("Falha na válvula geral", telas.Dialogos);
    }

    [Fact]
    public async Task SimulacaoPosicionalComandaFluxoSemPotencia()
    {
        // Only the first product's slots are filled, with flow controller 60 and valve 34.
        var (maquina, telas, tela) = await Abrir<ModeloApresentacaoSimulacaoPosicional>(Tipo.Produto1Posicional,
            Arquivo with { Slots = Arquivo.Slots with { Componentes = [null, 60, 34] } });
        using var _ = maquina;

        await Executar(tela.ComandoAlterarStatusTodasSecoes);
        // Positional control offers no manual mode, and the device's flow target equals the
        // screen's theoretical L/min.
        Assert.False(tela.HabilitaBotaoManual);
        Assert.True(Aberta(maquina, 34));
        var lpm = maquina.Eletronica.Componente<ControladorFluxo>(new(60))!.Comando.LitrosPorMinuto!.Value;
        Assert.Equal(tela.ProdutoSelecionado.LitrosPorMinutoTeorico, lpm, 3);

        // Reporting exactly the commanded flow makes the real dose equal to the theoretical one.
        await maquina.Bus.Publish(new StatusControladorFluxoAlterado(new IdentidadeComponente(60), new StatusControladorFluxo(lpm)));
        Assert.Equal(tela.ProdutoSelecionado.DoseTeorica, tela.ProdutoSelecionado.DoseReal, 2);
    }
}
