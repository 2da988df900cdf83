/*
 * Drives a sprayer controller through the Maquina helper and checks the alarm names the cadastro
 * holds, along with the controller's indicators. The helper publishes GPS fixes one second apart
 * and flow readings on the bus. Each test builds its own Maquina and creates a controller of one
 * type, which is read and started by default, before any fixes are fed. Alarms are read back after
 * each batch of fixes, so every assertion depends on the order in which readings and fixes were
 * published.
 */
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioOperacao.ApontamentosAlarmeResumido;
using static ControladorLiquido.Tests.Controladores.Maquina;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador.IdentidadeTipoControladorPulverizacao;

namespace ControladorLiquido.Tests.Controladores;

public class AlarmesEIndicadoresTests
{
    [Fact]
    public async Task PerdaDeGpsEMudancaDeSolucaoSaoRegistradasUmaVezERemovidas()
    {
        using var maquina = new Maquina();
        await maquina.Controlador(Tipo.Produto1Incremental);
        await maquina.Posicoes(1, 10);

        await maquina.Posicoes(3, 10, QualidadeGps.Invalida);
        // Three invalid fixes leave the loss alarm in the list exactly once. Assert.Single with an
        // expected value fails on a duplicate.
        Assert.Single(maquina.Alarmes, "PerdaSinalGps");
        Assert.DoesNotContain("MudaSolucaoGps", maquina.Alarmes);

        // The first valid fix after invalid ones removes the loss alarm and raises the
        // solution-change alarm. The valid fix after it clears that alarm again.
        await maquina.Posicoes(1, 10);
        Assert.DoesNotContain("PerdaSinalGps", maquina.Alarmes);
        Assert.Contains("MudaSolucaoGps", maquina.Alarmes);
        await maquina.Posicoes(1, 10);
        Assert.DoesNotContain("MudaSolucaoGps", maquina.Alarmes);
    }

    [Fact]
    public async Task UmRegistroQueFalhaNaoParaOsAlarmesSeguintes()
    {
        using var maquina = new Maquina();
        await maquina.Controlador(Tipo.Produto1Incremental);
        // The registering handler throws, so publishing the first invalid fix fails and the
        // exception reaches the test through Posicoes.
        maquina.Bus.RegisterHandler<CadastrarApontamentoAlarmeResumido, bool>(bool (_) => throw new InvalidOperationException("cadastro fora do ar"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => maquina.Posicoes(1, 10, QualidadeGps.Invalida));

        // A working handler that stores the record is put back in place. The next invalid fix
        // still registers the loss alarm, so the failed attempt did not count as registered.
        maquina.Bus.RegisterHandler<CadastrarApontamentoAlarmeResumido, bool>(r => { maquina.Cadastro.Alarmes.Add(r.Apontamento); return true; });
        await maquina.Posicoes(1, 10, QualidadeGps.Invalida);
        Assert.Contains("PerdaSinalGps", maquina.Alarmes);
    }

    [Fact]
    public async Task VazaoMaximaSoDepoisDeTresSegundosELimiteProporcionalALarguraLigada()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);
        // Sections 0 and 1 of the four are switched on, and the dose command is 100.
        Ligar(controlador, 0, 1);
        controlador.TrocarComando(100);
        // Half the boom is on, so the maximum of 60 L/min becomes 30.
        await maquina.Fluxo(50, 31);

        // The condition holds from the first fix on; it is registered once it has lasted over 3 s.
        await maquina.Posicoes(5, 18);
        Assert.DoesNotContain("VazaoMaxima", maquina.Alarmes);
        await maquina.Posicoes(1, 18);
        // The sixth fix is the first at which the alarm is present.
        Assert.Single(maquina.Alarmes, "VazaoMaxima");
        await maquina.Posicoes(2, 18);
        // Later fixes while the condition holds add no second record.
        Assert.Single(maquina.Alarmes, "VazaoMaxima");

        // At 29 L/min the flow is under the halved limit of 30, so the next fix clears the alarm.
        await maquina.Fluxo(50, 29);
        await maquina.Posicoes(1, 18);
        Assert.DoesNotContain("VazaoMaxima", maquina.Alarmes);
    }

    [Fact]
    public async Task RetornoCalibradoUsaOsLimitesInteiros()
    {
        // Sets the calibrated-return parameter on a copy of the file's parameters. With it, 31
        // L/min on half the boom stays under the limit, because the whole 60 L/min applies.
        using var maquina = new Maquina(Arquivo with { Parametros = Parametros(p => p.RetornoCalibradoP1 = true) });
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);
        Ligar(controlador, 0, 1);
        controlador.TrocarComando(100);
        await maquina.Fluxo(50, 31);

        await maquina.Posicoes(6, 18);

        Assert.DoesNotContain("VazaoMaxima", maquina.Alarmes);
    }

    [Fact]
    public async Task VazaoMinimaFluxoParadoEDoseForaDaMeta()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);
        Ligar(controlador, 0, 1, 2, 3);
        controlador.TrocarComando(100);
        // All four sections are on but no flow arrives, which trips the minimum-flow, stopped-flow
        // and off-target-dose alarms together.
        await maquina.Fluxo(50, 0);

        await maquina.Posicoes(6, 18);
        Assert.Contains("VazaoMinima", maquina.Alarmes);
        Assert.Contains("FluxoParado", maquina.Alarmes);
        Assert.Contains("DoseForaDaMeta", maquina.Alarmes);

        // 36 L/min on 12 m at 18 km/h is the target dose.
        await maquina.Fluxo(50, 36);
        // Two fixes at the target flow clear all three alarms.
        await maquina.Posicoes(2, 18);
        Assert.DoesNotContain("VazaoMinima", maquina.Alarmes);
        Assert.DoesNotContain("FluxoParado", maquina.Alarmes);
        Assert.DoesNotContain("DoseForaDaMeta", maquina.Alarmes);
    }

    [Fact]
    public async Task ValvulaQueNaoFechaENivelDoTanque()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);
        Assert.DoesNotContain("CapacidadeDoTanque", maquina.Alarmes);

        // Switched off with a section on: 5 L/min is under the maximum for that width, and any flow
        // counts.
        controlador.StatusControladorEditavel.Secoes[0].Status = true;
        await maquina.Fluxo(50, 5);
        await maquina.Posicoes(6, 18);
        Assert.Contains("ValvulaNaoFecha", maquina.Alarmes);
        // Product 3 holds 20 L of 300 L, under its 10 % alarm level.
        Assert.Contains("CapacidadeDoTanque", maquina.Alarmes);

        await maquina.Fluxo(50, 0);
        // Zero flow plus refilling product 3 to 300 L clears both alarms on the next fix. The null
        // arguments leave products 1 and 2 unchanged.
        await controlador.AbastecerTanque(null, null, 300);
        await maquina.Posicoes(1, 18);
        Assert.DoesNotContain("ValvulaNaoFecha", maquina.Alarmes);
        Assert.DoesNotContain("CapacidadeDoTanque", maquina.Alarmes);
    }

    [Fact]
    public async Task EletronicaNaoConfiguradaRegistraValvulaSemComunicacao()
    {
        // The slot list is replaced, so the electronics do not match it and the controller stays
        // unconfigured.
        using var maquina = new Maquina(Arquivo with { Slots = Arquivo.Slots with { Componentes = [null, 60] } });
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);

        Assert.False(controlador.Configurado);
        Assert.Contains("ValvulaSemComunicacao", maquina.Alarmes);
    }

    [Fact]
    public async Task TrocouPosicaoBaixaOTanqueEContaAreaTemposERendimentos()
    {
        // Product 1's tank starts with only 0.5 L.
        using var maquina = new Maquina(Arquivo with { NiveisTanque = [0.5f, 400, 300] });
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);
        // Two stopped fixes, then two moving fixes with everything off, before spraying starts.
        await maquina.Posicoes(2, 0);
        await maquina.Posicoes(2, 18);
        Ligar(controlador, 0, 1, 2, 3);
        await maquina.Fluxo(50, 36);

        await maquina.Posicoes(11, 18);

        // 11 s at 36 L/min leave the tank, which stops at 0; the area of a step is booked at the next.
        var indicadores = controlador.Indicadores;
        Assert.Equal(0f, indicadores.NivelTanqueP1);
        Assert.Equal(36f * 11 / 60, indicadores.TotalAplicadoP1!.Value, 3);
        // At 18 km/h each fix advances 5 m. Ten of the eleven steps are booked over a 12 m width:
        // 600 m², or 0.06 ha.
        Assert.Equal(10 * 5 * 12 / 10_000f, indicadores.AreaTrabalhada!.Value, 4);
        // Times add up to 14 s: 11 working, 2 in transit and 1 stopped. The first stopped fix only
        // starts the clock.
        Assert.Equal(((float?)11f, (float?)2f, (float?)1f), (indicadores.TempoTrabalhado, indicadores.TempoTranslado, indicadores.TempoParado));
        // Yields are hectares per hour. For example, 0.06 ha × 3600 / 11 working seconds gives
        // about 19.6 ha/h; the total yield divides by all 14 seconds instead.
        Assert.Equal(0.06f * 3600 / 11, indicadores.RendimentoTrabalhado!.Value, 3);
        Assert.Equal(0.06f * 3600 / 14, indicadores.RendimentoTotal!.Value, 3);
    }

    [Fact]
    public async Task RendimentosSaoZeroSemTempo()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);

        await maquina.Posicoes(1, 0);

        // A single fix leaves no elapsed time, and every yield reads 0 rather than a quotient over
        // zero.
        Assert.Equal(((float?)0f, (float?)0f, (float?)0f), (controlador.Indicadores.RendimentoQualidade, controlador.Indicadores.RendimentoTrabalhado, controlador.Indicadores.RendimentoTotal));
    }
}
