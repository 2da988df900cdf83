/*
 * Drives the simulated product and its sections through their public members and catches what they
 * send out through a fake ICommand, so each test can count commands and check derived values.
 * Secao and Produto build fixtures with fixed numbers: 5 m sections, a 5 to 40 L/min range, 1000
 * of 2000 L in the tank and a 20 % minimum. The expected flows fit dose × width (m) × speed (km/h)
 * / 600, so 100 on 10 m at 18 km/h is 30 L/min. The tank drain depends on real time between
 * readings, hence the Thread.Sleep calls.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.Controladores;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Base;
using Solribex.Maquina.Mensagens.ModuloControlador.Sensores.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using Solribex.Mathematics.Model.Dimensions.Length;
using Solribex.Mathematics.Model.Dimensions.Speed;

namespace ControladorLiquido.Tests.Base;

public class SimulacaoTests
{
    /// <summary>
    /// Stores each Execute parameter in order and always allows execution, so a test reads how many
    /// commands went out and with what.
    /// </summary>
    private sealed class Comando : ICommand
    {
        public List<object?> Execucoes { get; } = [];
        public event EventHandler? CanExecuteChanged;
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => Execucoes.Add(parameter);
    }

    /// <summary>
    /// The valve identity 10 + numero stays non-zero and apart from the product's 1 and 2; the
    /// default controller status starts off, with every optional value null.
    /// </summary>
    private static SimulacaoStatusSecao Secao(int numero, Comando valvula, StatusSecaoControlador? controlador = null) => new()
    {
        IdentidadeValvula = new IdentidadeComponente(10 + numero),
        NumeroSecao = numero,
        NumeroProduto = 1,
        Largura = new Metre(5),
        ComandoAbrirFecharValvula = valvula,
        SecaoControlador = controlador ?? new StatusSecaoControlador(numero, false, false, null, null, null, null, null, null, null, null)
    };

    /// <summary>
    /// MetaErroDose (0, 5, -10, 10) sets the bands behind StatusDose: the tests expect a 10 % error
    /// to be yellow, -50 % red and about -2 % green.
    /// </summary>
    private static SimulacaoProduto Produto(Comando fluxo, Comando valvulaGeral, params SimulacaoStatusSecao[] secoes) => new()
    {
        NumeroProduto = 1,
        Nome = "P1",
        QuantidadeBicos = 20,
        IdentidadeControladorFluxoPrincipal = new IdentidadeComponente(1),
        IdentidadeValvulaGeral = new IdentidadeComponente(2),
        ComandoAlterarStatusValvulaGeral = valvulaGeral,
        ComandoAtualizarFluxoPrincipal = fluxo,
        InverterValvula = false,
        RetornoCalibrado = false,
        MetaErroDose = new MetaSensor(0f, 5f, -10f, 10f),
        Largura = 10,
        VazaoMaxima = 40,
        VazaoMinima = 5,
        TanqueAtual = 1000,
        CapacidadeTanque = 2000,
        PorcentagemTanqueMinimo = 20,
        Secoes = new ReadOnlyObservableCollection<SimulacaoStatusSecao>(new ObservableCollection<SimulacaoStatusSecao>(secoes))
    };

    [Fact]
    public void FluxoTeoricoUsaALarguraDasSecoesLigadasEnquantoOProdutoEstaLigado()
    {
        var fluxo = new Comando();
        var secoes = new[] { Secao(0, new Comando()), Secao(1, new Comando()) };
        var produto = Produto(fluxo, new Comando(), secoes);
        produto.DoseTeorica = 100;

        // While the product is off the full 10 m counts, 100 × 10 × 18 / 600 = 30 L/min, and no
        // flow command goes out.
        produto.AtualizarLitrosPorMinutoTeorico(new KilometrePerHour(18));
        Assert.Equal(30f, produto.LitrosPorMinutoTeorico, 3);
        Assert.Empty(fluxo.Execucoes);

        // Turning the product on sends a flow command of its own, hence Last below; with only
        // section 0 on, 5 m gives 15 L/min.
        produto.Status = true;
        secoes[0].Status = true;
        produto.AtualizarLitrosPorMinutoTeorico(new KilometrePerHour(18));
        Assert.Equal(15f, produto.LitrosPorMinutoTeorico, 3);
        Assert.Same(produto, fluxo.Execucoes.Last());

        // A new dose recalculates from the last speed.
        produto.DoseTeorica = 200;
        // 200 × 5 × 18 / 600 keeps 30 L/min, twice the 15 at dose 100.
        Assert.Equal(30f, produto.LitrosPorMinutoTeorico, 3);
    }

    [Fact]
    public void LeiturasDeFluxoDaoDoseErroTanqueEValvulaGeral()
    {
        var valvulaGeral = new Comando();
        var secoes = new[] { Secao(0, new Comando()), Secao(1, new Comando()) };
        var produto = Produto(new Comando(), valvulaGeral, secoes);
        produto.DoseTeorica = 100;
        produto.AtualizarLitrosPorMinutoTeorico(new KilometrePerHour(18));
        foreach (var secao in secoes) secao.Status = true;

        // 33 L/min on the 10 m of both sections at 18 km/h is 33 × 600 / (10 × 18) = 110 against
        // 100, an error of 10 %; the sections alone open the main valve while the product itself
        // stays off.
        produto.AtualizarDosagemAplicada(33);
        Assert.True(produto.StatusValvulaGeral);
        Assert.Equal(110f, produto.DoseReal, 3);
        Assert.Equal(10f, produto.ErroDaDose, 3);
        Assert.Equal(CorStatus.Amarelo, produto.StatusDose);
        Assert.Equal(1000f, produto.TanqueAtual);

        // The first reading opens the main valve, the next starts the clock, the third is charged.
        produto.AtualizarDosagemAplicada(33);
        Thread.Sleep(60);
        produto.AtualizarDosagemAplicada(33);
        // 33 L/min for about 60 ms drains about 0.033 L, so the tank lands just under 1000; the
        // lower bound leaves room for a longer sleep.
        Assert.InRange(produto.TanqueAtual, 990f, 999.999f);

        // Under 0.1 L/min is no flow: no dose and no drain.
        var tanque = produto.TanqueAtual;
        produto.AtualizarDosagemAplicada(0.05f);
        Assert.Equal(0f, produto.LitrosPorMinutoAtual);
        Assert.Equal(0f, produto.DoseReal);
        Assert.Equal(tanque, produto.TanqueAtual);

        foreach (var secao in secoes) secao.Status = false;
        // With every section off the same reading closes the main valve and the dose falls to 0.
        produto.AtualizarDosagemAplicada(33);
        Assert.False(produto.StatusValvulaGeral);
        Assert.Equal(0f, produto.DoseReal);
    }

    [Fact]
    public void TanqueNaoFicaNegativoEAvisaAbaixoDaPorcentagemMinima()
    {
        var produto = Produto(new Comando(), new Comando(), Secao(0, new Comando()));
        // 300 L of 2000 L is 15 %, under the 20 % minimum; 1000 L is 50 %.
        produto.TanqueAtual = 300;
        Assert.True(produto.AvisoTanqueMinimo);
        produto.TanqueAtual = 1000;
        Assert.False(produto.AvisoTanqueMinimo);

        // 0.001 L is less than any charged reading takes: 600 L/min for 30 ms is about 0.3 L.
        produto.TanqueAtual = 0.001f;
        produto.AtualizarLitrosPorMinutoTeorico(new KilometrePerHour(18));
        produto.Secoes[0].Status = true;

        produto.AtualizarDosagemAplicada(600);
        produto.AtualizarDosagemAplicada(600);
        Thread.Sleep(30);
        produto.AtualizarDosagemAplicada(600);

        // The level is expected to stop at 0 instead of going negative, and 0 % stays under the 20
        // % minimum.
        Assert.Equal(0f, produto.TanqueAtual);
        Assert.True(produto.AvisoTanqueMinimo);
    }

    [Fact]
    public void AvisosDeVazaoECorDaDose()
    {
        var produto = Produto(new Comando(), new Comando(), Secao(0, new Comando()));
        produto.DoseTeorica = 100;
        produto.AtualizarLitrosPorMinutoTeorico(new KilometrePerHour(18));
        produto.Secoes[0].Status = true;

        // 50 L/min is above the 40 L/min maximum, but no warning is expected while the product is
        // off; it comes once the product is on.
        produto.AtualizarDosagemAplicada(50);
        Assert.False(produto.AvisoVazaoMaximaAtingido);
        produto.Status = true;
        produto.AtualizarDosagemAplicada(50);
        Assert.True(produto.AvisoVazaoMaximaAtingido);
        Assert.True(produto.AvisoVazao);
        // A maximum of 0 is expected to switch the check off rather than flag every flow.
        produto.VazaoMaxima = 0;
        Assert.False(produto.AvisoVazaoMaximaAtingido);

        // 3 L/min is under the 5 L/min minimum.
        produto.AtualizarDosagemAplicada(3);
        Assert.True(produto.AvisoVazaoMinimaAtingido);

        // Electronic warnings wait for the set points and are off in manual mode.
        produto.DoseTeorica = 200;
        Assert.False(produto.AvisoVazaoEletronica);
        produto.DefinirValoresEspecificoEletronica(10, 1);
        Assert.True(produto.AvisoVazaoMaximaEletronicaAtingido);
        produto.Manual = true;
        Assert.False(produto.AvisoVazaoEletronica);

        // 15 L/min on 5 m at 18 km/h is 100 against 200: -50 %, red.
        produto.AtualizarDosagemAplicada(15);
        Assert.Equal(-50f, produto.ErroDaDose, 3);
        Assert.Equal(CorStatus.Vermelho, produto.StatusDose);
        // (100 − 102) / 102 is about -2 %, inside the 5 % band, so the colour turns green.
        produto.DoseTeorica = 102;
        produto.AtualizarDosagemAplicada(15);
        Assert.Equal(CorStatus.Verde, produto.StatusDose);
    }

    [Fact]
    public void StatusEPerdaDeComunicacaoComandamValvulaEFluxo()
    {
        var fluxo = new Comando();
        var valvulaGeral = new Comando();
        var secao = Secao(0, new Comando());
        var produto = Produto(fluxo, valvulaGeral, secao);

        // Turning on opens the main valve and sends one flow and one main-valve command.
        produto.Status = true;
        Assert.True(produto.StatusValvulaGeral);
        Assert.Single(fluxo.Execucoes);
        Assert.Single(valvulaGeral.Execucoes);

        produto.Status = false;
        // Turning off sends one more of each.
        Assert.Equal(2, fluxo.Execucoes.Count);
        Assert.Equal(2, valvulaGeral.Execucoes.Count);

        // This third switch brings each count to 3 before communication is lost.
        produto.Status = true;
        // A main-valve identity of 0 is expected to read back as null and to count as lost
        // communication, which switches off the product and its section.
        produto.IdentidadeValvulaGeral = new IdentidadeComponente(0);
        Assert.Null(produto.IdentidadeValvulaGeral);
        Assert.True(produto.SemComunicacao);
        Assert.False(produto.Status);
        Assert.True(secao.SemComunicacao);
        // Turning off after the loss sends nothing to the device.
        Assert.Equal(3, fluxo.Execucoes.Count);
        Assert.Equal(3, valvulaGeral.Execucoes.Count);

        // Any later flow reading is expected to clear the loss.
        produto.AtualizarDosagemAplicada(1);
        Assert.False(produto.SemComunicacao);
    }

    [Fact]
    public void SecaoAcompanhaOControladorEComandaAValvula()
    {
        var valvula = new Comando();
        var controlador = new StatusSecaoControlador(0, false, false, null, null, null, null, null, null, null, null);
        var secao = Secao(0, valvula, controlador);

        // A local change is pushed to the controller and commands the valve once; so does each
        // change of the controller.
        secao.Status = true;
        Assert.True(controlador.Status);
        Assert.Single(valvula.Execucoes);

        controlador.Status = false;
        Assert.False(secao.Status);
        controlador.Status = true;
        Assert.True(secao.Status);
        // The three commands are the local change and the two changes made on the controller.
        Assert.Equal(3, valvula.Execucoes.Count);

        // A valve reported open at 0 % is expected to fail ValidarValvula.
        secao.AtualizarValvula(true, new Solribex.Mathematics.Model.Dimensions.Percent(0));
        Assert.False(secao.ValidarValvula());

        // Losing communication switches off both section and controller without commanding the
        // valve again.
        secao.SemComunicacao = true;
        Assert.False(secao.Status);
        Assert.False(controlador.Status);
        Assert.Equal(3, valvula.Execucoes.Count);
        // Switching off resets the reported valve.
        Assert.False(secao.ValvulaEstaAberta);

        // Without a valve identity the section is expected to ignore the controller being switched
        // on.
        secao.IdentidadeValvula = null;
        controlador.Status = true;
        Assert.False(secao.Status);
        secao.Dispose();
    }
}
