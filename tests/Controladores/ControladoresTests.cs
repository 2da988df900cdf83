/*
 * Checks how sprayer controllers are built and wired to the electronics. The factory maps each
 * type identity to a model class. ChecarConfiguracao and ConfigurarAutomaticamente check and fill
 * the component slots. Iniciar and Parar drive the H-bridge outputs, transistor outputs and the
 * incremental flow controller. Later tests run a started controller on fixes and flow readings and
 * check dose and error per section, tank consumption, refilling and the layers handed to the map.
 * Each test loads its own Maquina on a fresh bus, so the tests share no state.
 */
using Solribex.Maquina.Cadastro.ModeloAplicacao.DominioControlador.CriacaoGeometria;
using Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Controladores;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasPonteH.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloBasico.SaidasTransistor.Dados;
using Solribex.Maquina.Embarcado.Componentes.Mensagens.ModuloFrequencia.ControladoresFluxoIncremental.Dados;
using Solribex.Maquina.Mensagens.ModuloEmbarcado.Componentes.Dados;
using static ControladorLiquido.Tests.Controladores.Maquina;
using Tipo = Solribex.Maquina.Cadastro.ServicoAplicacao.DominioControlador.ModuloPulverizacao.TiposControlador.IdentidadeTipoControladorPulverizacao;

namespace ControladorLiquido.Tests.Controladores;

public class ControladoresTests
{
    [Fact]
    public void FabricaCriaCadaTipoComSuaIdentidade()
    {
        using var maquina = new Maquina();
        // Seven type identities, each expected to produce its own class. The Isobus type maps to
        // ControladorLiquidoIsobus.
        var esperados = new Dictionary<Tipo, Type>
        {
            [Tipo.Produto1Incremental] = typeof(ControladorLiquidoProduto1Incremental),
            [Tipo.Produto1Posicional] = typeof(ControladorLiquidoProduto1Posicional),
            [Tipo.Produto2Incremental] = typeof(ControladorLiquidoProduto2Incremental),
            [Tipo.Produto2Posicional] = typeof(ControladorLiquidoProduto2Posicional),
            [Tipo.Produto3Incremental] = typeof(ControladorLiquidoProduto3Incremental),
            [Tipo.Produto3Posicional] = typeof(ControladorLiquidoProduto3Posicional),
            [Tipo.Produto1IncrementalIsobus] = typeof(ControladorLiquidoIsobus),
        };
        foreach (var (tipo, classe) in esperados)
        {
            var controlador = maquina.Fabrica.Criar(tipo);
            Assert.IsType(classe, controlador);
            // Each created controller reports the identity it was asked for.
            Assert.Equal(tipo, controlador.Identidade);
        }

        // An identity outside this table throws ArgumentException.
        Assert.Throws<ArgumentException>(() => maquina.Fabrica.Criar((Tipo)99));
    }

    [Fact]
    public async Task ChecarConfiguracaoPedeCadaComponente()
    {
        using var maquina = new Maquina();
        // Created without starting, so the configuration is read and the slots can be edited
        // before checking.
        var incremental = await maquina.Controlador(Tipo.Produto1Incremental, iniciar: false);
        Assert.True(await incremental.ChecarConfiguracao(default));

        // Pointing slot 1 at component 60 fails the check; setting it back to 50 restores it.
        incremental.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente = new IdentidadeComponente(60);
        Assert.False(await incremental.ChecarConfiguracao(default));
        incremental.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente = new IdentidadeComponente(50);
        // A section needs only one of its two slots. Clearing slot 0 of section 2 still passes,
        // but clearing slot 1 as well fails.
        incremental.DispositivoControlando.SecoesComponente[2].ComponenteTeorico0.IdentidadeComponente = null;
        Assert.True(await incremental.ChecarConfiguracao(default));
        incremental.DispositivoControlando.SecoesComponente[2].ComponenteTeorico1.IdentidadeComponente = null;
        Assert.False(await incremental.ChecarConfiguracao(default));

        // Position sensor: a precise one counts, an unknown one does not.
        var posicional = await maquina.Controlador(Tipo.Produto1Posicional, iniciar: false);
        Assert.True(await posicional.ChecarConfiguracao(default));
        posicional.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = new IdentidadeComponente(11);
        Assert.True(await posicional.ChecarConfiguracao(default));
        posicional.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente = new IdentidadeComponente(99);
        Assert.False(await posicional.ChecarConfiguracao(default));
    }

    [Fact]
    public async Task MockDispensaEntradasESaidas()
    {
        // With Mock on, an empty slot 1 still passes the check; the same change on the machine
        // without Mock fails.
        using var maquina = new Maquina(Arquivo with { Mock = true });
        var controlador = await maquina.Controlador(Tipo.Produto1Posicional, iniciar: false);
        controlador.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente = null;
        Assert.True(await controlador.ChecarConfiguracao(default));

        using var real = new Maquina();
        var semMock = await real.Controlador(Tipo.Produto1Posicional, iniciar: false);
        semMock.DispositivoControlando.ComponenteTeorico1.IdentidadeComponente = null;
        Assert.False(await semMock.ChecarConfiguracao(default));
    }

    [Fact]
    public async Task ConfigurarAutomaticamenteEscolheSensorFluxoEPontesH()
    {
        // An output of another board is not offered.
        using var maquina = new Maquina(Arquivo with { Componentes = [.. Arquivo.Componentes, new("SaidaPonteH", 38, 2, false, 0, null, null)] });
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental, iniciar: false);
        // Every slot is emptied, so automatic configuration starts from nothing.
        foreach (var slot in controlador.DispositivoControlando.Componentes) slot.IdentidadeComponente = null;

        Assert.True(await controlador.ConfigurarAutomaticamente(default));

        var dispositivo = controlador.DispositivoControlando;
        // The position sensor goes to 10, flow to 52, and slot 2 to 33.
        Assert.Equal(10, dispositivo.ComponenteTeoricoSensorPosicao.IdentidadeComponente!.Valor);
        Assert.Equal(52, dispositivo.ComponenteTeorico1.IdentidadeComponente!.Valor);
        Assert.Equal(33, dispositivo.ComponenteTeorico2.IdentidadeComponente!.Valor);
        // Sections take the H-bridge outputs from the highest down, 37 to 34, and 38 from the
        // extra record is skipped. The configuration then passes its own check.
        Assert.Equal([37, 36, 35, 34], dispositivo.SecoesComponente.Select(s => s.ComponenteTeorico0.IdentidadeComponente!.Valor));
        Assert.True(await controlador.ChecarConfiguracao(default));
    }

    [Fact]
    public async Task ConfigurarAutomaticamentePrecisaDeUmaSaidaPorSecaoMaisQuatro()
    {
        // Five sections with empty section slots need 5 + 4 = 9 outputs. The file offers eight (30
        // to 37), so the attempt fails and the sections stay unassigned.
        using var maquina = new Maquina(Arquivo with { Secoes = [3, 3, 3, 3, 3], Slots = Arquivo.Slots with { Secoes = [] } });
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental, iniciar: false);

        Assert.False(await controlador.ConfigurarAutomaticamente(default));
        Assert.Null(controlador.DispositivoControlando.SecoesComponente[0].ComponenteTeorico0.IdentidadeComponente);

        // With a ninth output the main valve takes the one after the five sections.
        maquina.Eletronica.Adicionar(new SaidaPonteH { Identidade = new(38), IdentidadeMicrocontrolador = new(1) });
        Assert.True(await controlador.ConfigurarAutomaticamente(default));
        // With 38 added, the five sections take 38 down to 34.
        Assert.Equal([38, 37, 36, 35, 34], controlador.DispositivoControlando.SecoesComponente.Select(s => s.ComponenteTeorico0.IdentidadeComponente!.Valor));
        Assert.Equal(33, controlador.DispositivoControlando.ComponenteTeorico2.IdentidadeComponente!.Valor);
    }

    [Fact]
    public async Task ConfigurarAutomaticamenteUsaSensorPrecisoNaFaltaDoPadrao()
    {
        // The default position sensor record is removed from the file.
        using var maquina = new Maquina(Arquivo with { Componentes = Arquivo.Componentes.Where(c => c.Tipo != "SensorPosicao").ToArray() });
        var controlador = await maquina.Controlador(Tipo.Produto1Posicional, iniciar: false);

        Assert.True(await controlador.ConfigurarAutomaticamente(default));
        Assert.Equal(11, controlador.DispositivoControlando.ComponenteTeoricoSensorPosicao.IdentidadeComponente!.Valor);
    }

    [Fact]
    public async Task IniciarConfiguraSaidasEFluxoEPararFechaValvulasEParaOFluxo()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);

        Assert.True(controlador.Configurado);
        // Starting pushes the output configuration to bridge 34 and a K of 600 to flow controller
        // 50.
        Assert.Equal(new ConfiguracaoSaidaPonteH(0, 100, 0, 100, 120), maquina.Eletronica.Componente<SaidaPonteH>(new(34))!.Configuracao);
        Assert.Equal(600, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Configuracao.FlowmeterK);
        // The stored maximum flow is raised to the controller's set point.
        Assert.Equal(60, controlador.Parametros.VazaoMaximoP1);

        // Stopping sets Horario false on bridge 34 and on the section bridges 30 to 33, and clears
        // the flow command to null.
        await controlador.Parar();

        Assert.False(maquina.Eletronica.Componente<SaidaPonteH>(new(34))!.Comando.Horario);
        Assert.All(new[] { 30, 31, 32, 33 }, id => Assert.False(maquina.Eletronica.Componente<SaidaPonteH>(new(id))!.Comando.Horario));
        Assert.Null(maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Comando.LitrosPorMinuto);
    }

    [Fact]
    public async Task ControladorDeFluxoCadastradoDepoisConfiguraAEletronica()
    {
        // Flow controller 50 is missing from the file, so the started controller is not
        // configured.
        using var maquina = new Maquina(Arquivo with { Componentes = Arquivo.Componentes.Where(c => c.Id != 50).ToArray() });
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);
        Assert.False(controlador.Configurado);

        var configuracao = new ConfiguracaoControladorFluxoIncremental { LpmSetPointMax = 60 };
        // Registering the flow controller later configures the controller asynchronously.
        await maquina.Eletronica.Cadastrar(new ControladorFluxoIncremental { Identidade = new(50), IdentidadeMicrocontrolador = new(1), Configuracao = configuracao });

        // Polls up to 100 times at 10 ms, about one second, for the change to arrive.
        for (var i = 0; i < 100 && !controlador.Configurado; i++) await Task.Delay(10);
        Assert.True(controlador.Configurado);
        Assert.Equal(600, maquina.Eletronica.Componente<ControladorFluxoIncremental>(new(50))!.Configuracao.FlowmeterK);

        // Unplugged again, it leaves the controller unconfigured.
        await maquina.Eletronica.Descadastrar(new IdentidadeComponente(50));
        for (var i = 0; i < 100 && controlador.Configurado; i++) await Task.Delay(10);
        Assert.False(controlador.Configurado);
    }

    [Fact]
    public async Task ValvulaInvertidaFechaAsSecoesNoOutroSentido()
    {
        // Inverts valve 1 and sets Horario false on every component in the file.
        var invertida = Arquivo with
        {
            Parametros = Parametros(p => p.InverterValvulaP1 = true),
            Componentes = Arquivo.Componentes.Select(c => c with { Horario = false }).ToArray()
        };
        using var pontes = new Maquina(invertida);
        // Stopping with the inverted valve closes bridges 30 to 34 with Horario true instead of
        // false.
        await (await pontes.Controlador(Tipo.Produto1Incremental)).Parar();
        Assert.All(new[] { 30, 31, 32, 33, 34 }, id => Assert.True(pontes.Eletronica.Componente<SaidaPonteH>(new(id))!.Comando.Horario));

        // Each section keeps only its second slot, so the sections use transistors. Stopping with
        // the inverted valve drives them to power 100.
        using var transistores = new Maquina(invertida with { Slots = Arquivo.Slots with { Secoes = Arquivo.Slots.Secoes.Select(s => new int?[] { null, s[1] }).ToArray() } });
        await (await transistores.Controlador(Tipo.Produto1Incremental)).Parar();
        Assert.All(new[] { 40, 41, 42, 43 }, id => Assert.Equal(100f, transistores.Eletronica.Componente<SaidaTransistor>(new(id))!.Comando.Potencia));
    }

    [Fact]
    public async Task SemPontesHAsSecoesUsamTransistores()
    {
        // Each section's first slot is set to null, leaving only the second.
        using var maquina = new Maquina(Arquivo with { Slots = Arquivo.Slots with { Secoes = Arquivo.Slots.Secoes.Select(s => new int?[] { null, s[1] }).ToArray() } });
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);

        Assert.True(controlador.Configurado);
        // Transistor 40 is configured, while bridge 30 gets no configuration at all.
        Assert.Equal(new ConfiguracaoSaidaTransistor(0, 100, 120), maquina.Eletronica.Componente<SaidaTransistor>(new(40))!.Configuracao);
        Assert.Null(maquina.Eletronica.Componente<SaidaPonteH>(new(30))!.Configuracao);
    }

    [Theory]
    [InlineData(Tipo.Produto1Incremental)]
    [InlineData(Tipo.Produto3Incremental)]
    public async Task ControlandoCalculaDoseEErroPorSecaoEConsumo(Tipo tipo)
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(tipo);
        // Doses of 100, 0 and 20 for products 1, 2 and 3.
        controlador.TrocarComando(100, 0, 20);
        Ligar(controlador, 0, 1);
        await maquina.Fluxo(50, 18);
        // Component 52 carries product 3's flow.
        await maquina.Fluxo(52, 3.6f);

        await maquina.Posicoes(3, 18);

        // 18 L/min on 6 m at 18 km/h is 100 L/ha: each 3 m section gets half the flow.
        Assert.Equal(9f, controlador.SensoresSecao[0].VazaoLpmP1);
        Assert.Equal(100f, controlador.SensoresSecao[0].DoseRealP1!.Value, 3);
        Assert.Equal(0f, controlador.SensoresSecao[0].ErroDaDoseP1!.Value, 3);
        // Section 2 is off, so its dose is 0.
        Assert.Equal(0f, controlador.SensoresSecao[2].DoseRealP1);
        Assert.Equal(100f, controlador.Sensores.DoseRealP1!.Value, 3);
        // 18 km/h is 300 m/min; on 6 m that is 0.18 ha/min, and 3.6 / 0.18 = 20 L/ha.
        Assert.Equal(20f, controlador.Sensores.DoseRealP3!.Value, 3);

        await maquina.Fluxo(50, 9);
        await maquina.Posicoes(1, 18);
        // Halving the flow to 9 L/min gives an error of −50 %.
        Assert.Equal(-50f, controlador.Sensores.ErroDaDoseP1!.Value, 3);
        // Two seconds at 18 L/min and one at 9 L/min are booked from the tank.
        Assert.Equal(1500f - 0.6f - 0.15f, controlador.Indicadores.NivelTanqueP1!.Value, 2);
        // Product 3 keeps 3.6 L/min across all three booked seconds: 0.06 L/s × 3 = 0.18 L.
        Assert.Equal(20f - 0.18f, controlador.Indicadores.NivelTanqueP3!.Value, 2);
    }

    [Fact]
    public async Task TrocarComandoLevaADoseAMaquinaEACadaSecao()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto3Incremental);

        // One call carries three doses, which must reach the machine sensors, every section sensor
        // and the editable sensor.
        controlador.TrocarComando(100, 50, 20);

        Assert.Equal((100f, 50f, 20f), (controlador.Sensores.DoseTeoricaP1!.Value, controlador.Sensores.DoseTeoricaP2!.Value, controlador.Sensores.DoseTeoricaP3!.Value));
        Assert.All(controlador.SensoresSecaoEditavel, s => Assert.Equal((100f, 50f, 20f), (s.DoseTeoricaP1!.Value, s.DoseTeoricaP2!.Value, s.DoseTeoricaP3!.Value)));
        Assert.Equal(50f, controlador.SensoresEditavel.DoseTeoricaP2.Valor);
    }

    [Fact]
    public async Task AbastecerTanqueRegistraEAlteraASessao()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);
        // One fix is sent before refilling.
        await maquina.Posicoes(1, 10);

        // Refills products 1 and 3. The null keeps product 2 at its 400 L.
        await controlador.AbastecerTanque(2000, null, 100);

        Assert.Equal(((float?)2000f, (float?)400f, (float?)100f), (controlador.Indicadores.NivelTanqueP1, controlador.Indicadores.NivelTanqueP2, controlador.Indicadores.NivelTanqueP3));
        Assert.Contains("SistemaAbastecido", maquina.Alarmes);
        // Refilling records exactly one work session.
        Assert.Single(maquina.Cadastro.SessoesDeTrabalho);
    }

    [Fact]
    public async Task MapaRecebeAsDuasLayersDoErroDaDoseComLegenda()
    {
        using var maquina = new Maquina();
        var controlador = await maquina.Controlador(Tipo.Produto1Incremental);

        // Two layers, both fed by ErroDaDoseP1, and one of them is the summarized layer.
        Assert.Equal(2, maquina.Mapa.Sensores.Count);
        Assert.All(maquina.Mapa.Sensores.Values, sensor => Assert.Equal("ErroDaDoseP1", sensor));
        Assert.Contains(maquina.Mapa.Sensores.Keys, layer => layer.Resumida);
        Assert.All(maquina.Mapa.Sensores.Keys, layer => Assert.NotNull(maquina.Mapa.Legendas[layer]));
        // The continuous layer and its summarized layer share the same legend object.
        Assert.Same(maquina.Mapa.Legendas[controlador.LayerContinua!], maquina.Mapa.Legendas[controlador.LayerContinuaResumida!]);
    }
}
