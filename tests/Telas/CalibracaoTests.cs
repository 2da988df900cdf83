/*
 * Runs the flow-meter calibration screens for incremental and positional controllers. Telas opens
 * a screen for a controller and records popups, dialogs and back navigations. A test starts a
 * calibration run, feeds flow readings or collected volumes, then stops, saves or goes back. It
 * then checks the screen's state, the commands sent to the flow controller and the H-bridge, and
 * the pulse value written to the cadastro and the electronics. Commands are run through Executar
 * in the order a user would press them.
 */
using System.Reflection;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxo.Eventos;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using ControladorLiquido.Tests.Controladores;
using static ControladorLiquido.Tests.Controladores.Maquina;
using static ControladorLiquido.Tests.Telas.Telas;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador.IdentidadeTipoControladorPulverizacao;

namespace ControladorLiquido.Tests.Telas;

public class CalibracaoTests
{
    /// <summary>
    /// The component slot whose flow configuration the tests read back from the cadastro.
    /// </summary>
    private static readonly IdentidadeComponenteTeorico Slot1 = new(102);

    /// <summary>A started test at 100 L/ha, 12 km/h over 12 m: 24 L/min.</summary>
    private static async Task<(Maquina, Telas, T)> Iniciar<T>(Tipo tipo, Solribex.Maquina.Cadastro.ArquivoMaquina? arquivo = null)
        where T : ModeloApresentacaoTesteCalibracaoBase
    {
        // The caller owns the returned Maquina and disposes it. The controller is left unstarted
        // so the screen drives the outputs itself.
        var maquina = new Maquina(arquivo);
        var telas = new Telas(maquina);
        var controlador = await maquina.Controlador(tipo, iniciar: false);
        controlador.TrocarComando(100);
        var tela = await telas.Abrir<T, ModeloControladorPulverizacao>(controlador);
        await Executar(tela.ComandoIniciarTeste);
        return (maquina, telas, tela);
    }

    private static Task Voltar(object tela) =>
        (Task)tela.GetType().GetMethod("TaskComandoVoltar", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(tela, [])!;

    [Fact]
    public async Task TesteIncrementalEstabilizaColetaESalva()
    {
        var (maquina, telas, tela) = await Iniciar<ModeloApresentacaoTesteCalibracaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;

        Assert.Equal(["Herbicida"], tela.Produtos);
        Assert.Equal((100f, 600f), (tela.DoseTeorica, tela.PulsosAtuais));
        Assert.Equal(24f, tela.LitrosTeorico, 3);
        Assert.Equal(EstadoCalibracao.Estabilizando, tela.EstadoCalibracao);
        // The flow controller is commanded those 24 L/min and main bridge 34 is opened.
        Assert.Equal(24f, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando.LitrosPorMinuto!.Value, 3);
        Assert.True(maquina.Eletronica.Componente<SaidaPonteH>(new(34))!.Comando.Horario);

        await maquina.Fluxo(50, 24.1f);
        // 24.1 / 24 × 100 = 100.417 L/ha.
        Assert.Equal(100.417f, tela.DoseReal, 2);
        await Task.Delay(TimeSpan.FromSeconds(5.1));
        await maquina.Fluxo(50, 24.1f);
        // A reading after more than five seconds of stabilizing brings up the start-collection
        // popup.
        Assert.Contains("ShowPopupIniciarColeta", telas.Popups);

        await Executar(tela.ComandoIniciarColeta);
        await maquina.Fluxo(50, 24f);
        await maquina.Fluxo(50, 23f);
        // The average of 24 and 23.
        Assert.Equal(23.5f, tela.LitrosMedio);

        // 24 nozzles of 1.1 L against 24 L/min at 600 pulses: 545.45 pulses per litre.
        tela.MlColetado = 1100;
        await Executar(tela.ComandoAdicionarColeta);
        // 600 × 24 / (24 × 1.1) = 545.45.
        Assert.Equal(545.45f, tela.NovoPulsos, 2);

        await Executar(tela.ComandoPararTeste);
        // Stopping ends the run, clears the flow command and closes bridge 34.
        Assert.Equal(EstadoCalibracao.Finalizado, tela.EstadoCalibracao);
        Assert.Null(maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando.LitrosPorMinuto);
        Assert.False(maquina.Eletronica.Componente<SaidaPonteH>(new(34))!.Comando.Horario);

        await Executar(tela.ComandoSalvar);
        // Saving writes the new value to both the cadastro and the electronics, raises the
        // calibration alarm, shows success and updates the screen's current pulses.
        Assert.Equal(545.45f, maquina.Cadastro.ConfiguracaoFluxoIncremental(Slot1).FlowmeterK, 2);
        Assert.Equal(545.45f, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Configuracao.FlowmeterK, 2);
        Assert.Contains("SistemaCalibrado", maquina.Alarmes);
        Assert.Contains("Sucesso", telas.Dialogos);
        Assert.Equal(545.45f, tela.PulsosAtuais, 2);
    }

    [Fact]
    public async Task SemLerOControladorRealOSalvarFalha()
    {
        var (incremental, telasIncremental, telaIncremental) = await Iniciar<ModeloApresentacaoTesteCalibracaoIncremental>(Tipo.Produto1Incremental);
        using var _ = incremental;
        var (posicional, telasPosicional, telaPosicional) = await Iniciar<ModeloApresentacaoTesteCalibracaoPosicional>(Tipo.Produto1Posicional,
            Arquivo with { Slots = Arquivo.Slots with { Componentes = [null, 60, 34] } });
        using var __ = posicional;

        foreach (var (maquina, telas, tela, real) in new (Maquina, Telas, ModeloApresentacaoTesteCalibracaoBase, int)[] { (incremental, telasIncremental, telaIncremental, 50), (posicional, telasPosicional, telaPosicional, 60) })
        {
            tela.MlColetado = 1100;
            await Executar(tela.ComandoAdicionarColeta);
            // The real flow controller is unregistered after sampling, so saving cannot find it.
            await maquina.Eletronica.Descadastrar(new IdentidadeComponente(real));

            await Executar(tela.ComandoSalvar);
            Assert.Contains("Falha ao salvar: NaoEncontrado", telas.Dialogos);
            // The failed save shows the error, raises no alarm and keeps 600 pulses.
            Assert.DoesNotContain("SistemaCalibrado", maquina.Alarmes);
            Assert.Equal(600f, tela.PulsosAtuais);
        }
    }

    [Fact]
    public async Task MaisDeVinteECincoPorCentoPedeConfirmacao()
    {
        var (maquina, telas, tela) = await Iniciar<ModeloApresentacaoTesteCalibracaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;

        // 2 L a nozzle gives 300 pulses: half of 600.
        tela.MlColetado = 2000;
        // 24 nozzles × 2 L = 48 L, and 600 × 24 / 48 = 300, a change of 50 %.
        await Executar(tela.ComandoAdicionarColeta);
        await Executar(tela.ComandoSalvar);
        Assert.Contains("ShowPopupValorDiferente", telas.Popups);
        // The first save only asks for confirmation, and the cadastro keeps 600.
        Assert.Equal(600f, maquina.Cadastro.ConfiguracaoFluxoIncremental(Slot1).FlowmeterK);

        tela.SalvarComDiferenca = true;
        // With the confirmation set, the same save writes 300.
        await Executar(tela.ComandoSalvar);
        Assert.Equal(300f, maquina.Cadastro.ConfiguracaoFluxoIncremental(Slot1).FlowmeterK, 2);
    }

    [Fact]
    public async Task AmostraInvalidaEPulsoInvalidoNaoSalvam()
    {
        var (maquina, telas, tela) = await Iniciar<ModeloApresentacaoTesteCalibracaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;

        tela.MlColetado = -5;
        // A negative volume is rejected with a popup and adds no sample.
        await Executar(tela.ComandoAdicionarColeta);
        Assert.Empty(tela.Coletas);
        Assert.Contains("ShowPopupNuloNegativo", telas.Popups);

        await Executar(tela.ComandoSalvar);
        // With no samples the new value is 0 pulses, which the save rejects. The run ends up not
        // initialized and the stored value stays 600.
        Assert.Contains("Valor de pulsos inválido: 0", telas.Dialogos);
        Assert.Equal(EstadoCalibracao.NaoInicializado, tela.EstadoCalibracao);
        Assert.Equal(600f, maquina.Cadastro.ConfiguracaoFluxoIncremental(Slot1).FlowmeterK);
    }

    [Fact]
    public async Task VoltarAvisaUmaVezQuandoNaoSalvou()
    {
        var (maquina, telas, tela) = await Iniciar<ModeloApresentacaoTesteCalibracaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;
        tela.MlColetado = 1100;

        // With a volume typed but not saved, the first back only warns and does not navigate.
        await Voltar(tela);
        Assert.Contains("ShowPopupNaoSalvou", telas.Popups);
        Assert.Equal(0, telas.Voltas);

        await Voltar(tela);
        // The second back navigates and clears the flow command.
        Assert.Equal(1, telas.Voltas);
        Assert.Null(maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando.LitrosPorMinuto);
    }

    [Fact]
    public async Task LimparApagaAmostrasEPararNaEstabilizacaoDescarta()
    {
        var (maquina, telas, tela) = await Iniciar<ModeloApresentacaoTesteCalibracaoIncremental>(Tipo.Produto1Incremental);
        using var _ = maquina;
        tela.MlColetado = 1100;
        await Executar(tela.ComandoAdicionarColeta);

        // Clearing empties the samples and resets the new pulse value to 0.
        await Executar(tela.ComandoLimpar);
        Assert.Empty(tela.Coletas);
        Assert.Equal(0f, tela.NovoPulsos);

        // Stopping while still stabilizing discards the run and re-enables product selection;
        // output 33 is left off.
        await Executar(tela.ComandoPararTeste);
        Assert.Equal(EstadoCalibracao.NaoInicializado, tela.EstadoCalibracao);
        Assert.True(tela.SelecaoProdutoHabilitado);
        Assert.False(maquina.Eletronica.Componente<SaidaPonteH>(new(33))!.Comando.Horario);
    }

    [Fact]
    public async Task TrocarDeProdutoCarregaOsDadosDoSeuControladorDeFluxo()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        // Two-product controllers, both screens left without starting a run.
        var incremental = await telas.Abrir<ModeloApresentacaoTesteCalibracaoIncremental, ModeloControladorPulverizacao>(await maquina.Controlador(Tipo.Produto2Incremental, iniciar: false));
        var posicional = await telas.Abrir<ModeloApresentacaoTesteCalibracaoPosicional, ModeloControladorPulverizacao>(await maquina.Controlador(Tipo.Produto2Posicional, iniciar: false));

        incremental.ProdutoSelecionado = incremental.Produtos[1];
        posicional.ProdutoSelecionado = posicional.Produtos[1];
        // Choosing the second product loads its 500 pulses on both screens.
        Assert.Equal((500f, 500f), (incremental.PulsosAtuais, posicional.PulsosAtuais));
    }

    [Fact]
    public async Task TestePosicionalComandaFluxoESalvaPulsosPorLitro()
    {
        var (maquina, telas, tela) = await Iniciar<ModeloApresentacaoTesteCalibracaoPosicional>(Tipo.Produto1Posicional,
            Arquivo with { Slots = Arquivo.Slots with { Componentes = [null, 60, 34] } });
        using var _ = maquina;

        Assert.Equal(600f, tela.PulsosAtuais);
        Assert.Equal(24f, maquina.Eletronica.Componente<ControladorFluxo>(new(60))!.Comando.LitrosPorMinuto!.Value, 3);
        // A positional status of 24 L/min against the commanded 24 gives the full 100 L/ha.
        await maquina.Bus.Publish(new StatusControladorFluxoAlterado(new IdentidadeComponente(60), new StatusControladorFluxo(24)));
        Assert.Equal(100f, tela.DoseReal, 2);

        tela.MlColetado = 1100;
        await Executar(tela.ComandoAdicionarColeta);
        await Executar(tela.ComandoSalvar);

        // The positional screen saves pulses per litre to both the cadastro and flow controller
        // 60.
        Assert.Equal(545.45f, maquina.Cadastro.ConfiguracaoFluxo(Slot1).PulsosPorLitro, 2);
        Assert.Equal(545.45f, maquina.Eletronica.Componente<ControladorFluxo>(new(60))!.Configuracao.PulsosPorLitro, 2);
    }
}
