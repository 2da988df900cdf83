/*
 * Covers four more screens: fixed-rate dose, work map, calibration test and simulated speed. Each
 * test opens its screen through Telas on a fresh machine and checks the enablement flags, what
 * reaches the controller model, the registry and the device components, and the popups, dialogs
 * and back navigations that Telas records. Controlador reaches a screen's controller model through
 * its ModeloControlador property by reflection.
 */
using System.Reflection;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Cadastro;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.ComponentesTeorico.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using ControladorLiquido.Tests.Controladores;
using static ControladorLiquido.Tests.Telas.Telas;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador.IdentidadeTipoControladorPulverizacao;

namespace ControladorLiquido.Tests.Telas;

public class OutrasVersoesTests
{
    private static ModeloControladorPulverizacao Controlador(object tela) =>
        (ModeloControladorPulverizacao)tela.GetType().GetProperty("ModeloControlador")!.GetValue(tela)!;

    [Fact]
    public async Task DoseTaxaFixaHabilitaSalvarAoEditarESalvaADose()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoDoseTaxaFixa, Tipo>(Tipo.Produto1Incremental);

        // The dose starts at 0, and saving is enabled only by a value that differs from the saved
        // one, so entering 120 again after saving 120 keeps it off.
        Assert.Equal(0f, tela.Dose);
        Assert.False(tela.HabilitarSalvar);
        tela.Dose = 120;
        Assert.True(tela.HabilitarSalvar);

        await Executar(tela.ComandoSalvar);

        // The save lands on the controller model's first product dose.
        Assert.Equal(120f, Controlador(tela).Sensores.DoseTeoricaP1);
        Assert.Contains("ShowPopupSalvar", telas.Popups);
        Assert.False(tela.HabilitarSalvar);
        tela.Dose = 120;
        Assert.False(tela.HabilitarSalvar);
        // Opened again, the screen shows the saved dose.
        Assert.Equal(120f, (await telas.Abrir<ModeloApresentacaoDoseTaxaFixa, Tipo>(Tipo.Produto1Incremental)).Dose);
    }

    [Fact]
    public async Task MapaTrabalhoAbreComLegendasSensoresEProdutos()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoMapaTrabalho, Tipo>(Tipo.Produto1Incremental);
        var alteradas = new List<string?>();
        // Records every property change so the test can see which selections raise notifications.
        tela.PropertyChanged += (_, e) => alteradas.Add(e.PropertyName);

        // The screen opens with four legends, four sensors and three products, and the first of
        // each is selected.
        Assert.Equal((4, 4, 3), (tela.Legendas.Count, tela.Sensores.Count, tela.Produtos.Count));
        Assert.Equal((tela.Legendas[0], tela.Sensores[0], tela.Produtos[0]), (tela.LegendaAtual, tela.SensorAtual, tela.ProdutoAtual));

        tela.SensorAtual = tela.Sensores[1];
        tela.LegendaAtual = tela.Legendas[3];
        tela.ProdutoAtual = tela.Produtos[0];
        // Reselecting the product that is already current raises no notification, so only the
        // sensor and legend changes are recorded.
        Assert.Equal(["SensorAtual", "LegendaAtual"], alteradas);
        Assert.Equal(0x66, tela.BorderColor.A);

        await Executar(tela.ComandoVoltar);
        // Voltar navigates back once, as counted by Telas.
        Assert.Equal(1, telas.Voltas);
    }

    [Fact]
    public async Task TesteCalibracaoUnicoComandaFluxoColetaESalva()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        var tela = await telas.Abrir<ModeloApresentacaoTesteCalibracao, Tipo>(Tipo.UmControladorFluxoIncremental);
        // The 600 pulses shown match the registry value for theoretical component 102 that is
        // checked below.
        Assert.Equal(600f, tela.PulsosAtuais);
        tela.DoseTeorica = 100;

        await Executar(tela.ComandoIniciarTeste!);
        // Starting sends the target flow to device 50, opens general valve 34, and waits in
        // Estabilizando.
        Assert.Equal(EstadoCalibracao.Estabilizando, tela.EstadoCalibracao);
        var comando = maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando;
        // 100 L/ha at 10 km/h over 12 m is 20 L/min.
        Assert.Equal(20f, tela.LitrosTeorico, 3);
        Assert.Equal(tela.LitrosTeorico, comando.LitrosPorMinuto);
        Assert.True(maquina.Eletronica.Componente<SaidaPonteH>(new(34))!.Comando.Horario);

        // Collection starts by itself once the flow has stayed on target for 5 s.
        await maquina.Fluxo(50, 20);
        await Task.Delay(TimeSpan.FromSeconds(5.1));
        await maquina.Fluxo(50, 20);
        await maquina.Fluxo(50, 20.2f);
        // The mean of 20.1 uses the two readings taken after the wait, (20 + 20.2) / 2, and leaves
        // out the reading taken before it.
        Assert.Equal(EstadoCalibracao.Coletando, tela.EstadoCalibracao);
        Assert.Equal(20.1f, tela.LitrosMedio, 3);

        // A negative volume is refused and adds no entry; the later 1000 and 2000 mL give a mean
        // of 1.5 L.
        tela.MlColetado = -1;
        await Executar(tela.ComandoAdicionarColeta!);
        Assert.Empty(tela.ColetasLitros);
        tela.MlColetado = 1000;
        await Executar(tela.ComandoAdicionarColeta!);
        tela.MlColetado = 2000;
        await Executar(tela.ComandoAdicionarColeta!);
        Assert.Equal(1.5f, tela.MediaLitrosColetados);
        Assert.Equal(tela.LitrosTeorico * 600 / (1.5f * tela.QuantidadeBicos), tela.NovoPulsos, 6);

        // Stopping clears the flow target and closes the valve.
        await Executar(tela.ComandoPararTeste!);
        Assert.Equal(EstadoCalibracao.Finalizado, tela.EstadoCalibracao);
        Assert.Null(maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando.LitrosPorMinuto);
        Assert.False(maquina.Eletronica.Componente<SaidaPonteH>(new(34))!.Comando.Horario);

        // Far from the 600 pulses of now: asked first, saved when confirmed, then back.
        await Executar(tela.ComandoSalvar);
        Assert.Contains("ShowPopupValorDiferente", telas.Popups);
        Assert.Equal(600f, maquina.Cadastro.ConfiguracaoFluxoIncremental(new IdentidadeComponenteTeorico(102)).FlowmeterK);
        tela.SalvarComDiferenca = true;
        // With SalvarComDiferenca set, the constant goes to both the registry and device 50, and
        // then the screen shows its popup and navigates back once.
        await Executar(tela.ComandoSalvar);
        Assert.Equal(tela.NovoPulsos, maquina.Cadastro.ConfiguracaoFluxoIncremental(new IdentidadeComponenteTeorico(102)).FlowmeterK);
        Assert.Equal(tela.NovoPulsos, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Configuracao.FlowmeterK);
        Assert.Contains("ShowPopupSalvar", telas.Popups);
        Assert.Equal(1, telas.Voltas);

        // Without the real controller, a save is a failure.
        var outra = await telas.Abrir<ModeloApresentacaoTesteCalibracao, Tipo>(Tipo.UmControladorFluxoIncremental);
        await maquina.Eletronica.Descadastrar(new IdentidadeComponente(50));
        outra.NovoPulsos = tela.NovoPulsos + 1;
        await Executar(outra.ComandoSalvar);
        Assert.Contains("Falha ao salvar: NaoEncontrado", telas.Dialogos);
        // The failure shows the controller's NaoEncontrado answer and adds no second save popup.
        Assert.Single(telas.Popups, "ShowPopupSalvar");
    }

    [Fact]
    public async Task VelocidadeSimuladaCarregaPassosSecoesEDose()
    {
        using var maquina = new Maquina();
        var telas = new Telas(maquina);
        var controlador = await maquina.Controlador(Tipo.Produto3Incremental, iniciar: false);
        // Sets the three products' theoretical doses to 100, 50 and 20 before the screen opens.
        controlador.TrocarComando(100, 50, 20);
        var tela = await telas.Abrir<ModeloApresentacaoVelocidadeSimulada, ModeloControladorPulverizacao>(controlador);

        Assert.Equal(["Herbicida", "Fungicida", "Adjuvante"], tela.Produtos);
        // The screen shares the controller's own section list, so section toggles made through the
        // screen show up on the controller.
        Assert.Same(controlador.StatusControladorEditavel.Secoes, tela.ListaSessoes);
        Assert.Equal((12f, 2000f, 1500f, 12f, 100), (tela.Largura, tela.CapacidadeTanque, tela.ProdutoNoTanque, tela.VelocidadeSimulada, tela.DoseTeoricaLt));

        // The parameter is the step: 12 + 0.5 = 12.5, and 0.3 − 0.5 stops at 0 instead of going
        // negative.
        await Executar(tela.ComandoVelocidadeSimulada, "0.5");
        Assert.Equal(12.5f, tela.VelocidadeSimulada);
        tela.VelocidadeSimulada = 0.3f;
        await Executar(tela.ComandoVelocidadeSimulada, "-0.5");
        Assert.Equal(0f, tela.VelocidadeSimulada);
        Assert.False(tela.VelocidadeBaixa);

        // Starting turns on the status and every section, and running the same command again at
        // the end turns every section off.
        await Executar(tela.ComandoIniciarVelocidadeSimulada);
        Assert.True(tela.Status);
        Assert.All(controlador.StatusControladorEditavel.Secoes, s => Assert.True(s.Status));
        await Executar(tela.ComandoAlterarStatusSecao, "1");
        Assert.False(controlador.StatusControladorEditavel.Secoes[1].Status);

        // Selecting a product loads its dose; setting 70 changes only the second product's dose,
        // leaves 100 and 20 in place, and disables the button.
        tela.ProdutoSelecionado = "Fungicida";
        Assert.Equal(50, tela.DoseTeoricaLt);
        tela.DoseTeoricaLt = 70;
        await Executar(tela.ComandoSetDoseTeorica);
        Assert.Equal((100f, 70f, 20f), (controlador.Sensores.DoseTeoricaP1!.Value, controlador.Sensores.DoseTeoricaP2!.Value, controlador.Sensores.DoseTeoricaP3!.Value));
        Assert.False(tela.SetDoseEnabled);
        // A negative dose is refused with a dialog, and the stored 70 stays.
        tela.DoseTeoricaLt = -5;
        await Executar(tela.ComandoSetDoseTeorica);
        Assert.Contains("negativa", telas.Dialogos);
        Assert.Equal(70f, controlador.Sensores.DoseTeoricaP2);

        await Executar(tela.ComandoIniciarVelocidadeSimulada);
        Assert.All(controlador.StatusControladorEditavel.Secoes, s => Assert.False(s.Status));
    }
}
