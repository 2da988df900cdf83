/*
 * Checks the presentation data of the liquid controller against fixed inputs: tank figures and
 * alarm on DadosTanqueProdutos, the capacity alarm on DadosAlarmeCapacidade, the colour bands of
 * LegendaErroDaDose and two resource strings.
 */
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao;
using Solribex.Maquina.Controladores.ControladorLiquido.ModeloApresentacao.Utils;
using Solribex.Mathematics.Model.Drawing;

namespace ControladorLiquido.Tests.Base;

public class DadosTests
{
    [Fact]
    public void TanqueCalculaLimitePorcentagemAlarmeECampoInvalido()
    {
        // With 1000 and 350 the test expects 650 L left to fill and 35 %, which is under the 40 %
        // alarm level, so the alarm shows.
        var dados = new DadosTanqueProdutos("P1", 1000, 350, 0, false) { PorcentagemNivelDoAlarme = 40 };
        var avisos = new List<string?>();
        dados.PropertyChanged += (_, e) => avisos.Add(e.PropertyName);

        Assert.Equal(650f, dados.LimiteAbastecimento);
        Assert.Equal(35f, dados.TanqueAtualPorcentagem);
        Assert.True(dados.ExibirAlarme);

        // 500 of 1000 is 50 %, above 40 %, so the alarm clears, and the fill limit, which depends
        // on the level, must raise its own PropertyChanged.
        dados.TanqueAtualEmLitros = 500;
        Assert.False(dados.ExibirAlarme);
        Assert.Contains(nameof(DadosTanqueProdutos.LimiteAbastecimento), avisos);

        // 1001 is above both the 1000 and the 650 of this tank, so the test does not tell which
        // bound makes the field invalid.
        dados.Abastecer = 1001;
        Assert.True(dados.CampoInvalido);
        dados.Abastecer = null;
        Assert.False(dados.CampoInvalido);
        dados.PorcentagemNivelDoAlarme = 0;
        dados.TanqueAtualEmLitros = 0;
        Assert.False(dados.ExibirAlarme);
    }

    [Fact]
    public void AlarmeDeCapacidadeLimitaAPorcentagemEInvalidaNivelIgualACapacidade()
    {
        var dados = new DadosAlarmeCapacidade();
        Assert.Equal(10f, dados.PorcentagemNivelAlarme);
        Assert.False(dados.CampoInvalido);

        // The test expects 1000 L to be invalid and 5000 L to give a percentage capped at 100.
        dados.LtNivelAlarme = 1000;
        Assert.True(dados.CampoInvalido);
        dados.LtNivelAlarme = 5000;
        Assert.Equal(100f, dados.PorcentagemNivelAlarme);
    }

    [Fact]
    public void LegendaDoErroDaDoseESimetrica()
    {
        Color verde = new(0, 255, 0), amarelo = new(255, 255, 0), vermelho = new(255, 0, 0);
        // Dose 10 with bands at 10 % and 20 %: within 1 green, from 1 to 2 yellow, beyond 2 red, on both sides.
        var legenda = new LegendaErroDaDose(10, [0.1f, 0.2f], [verde, amarelo, vermelho]);

        Assert.Equal(verde, legenda.GetColor(0));
        // Each tuple puts a negative and a positive deviation of the same size side by side, so
        // bands that differ by sign fail here.
        Assert.Equal((amarelo, amarelo), (legenda.GetColor(-1.5f), legenda.GetColor(1.5f)));
        Assert.Equal((vermelho, vermelho), (legenda.GetColor(-3), legenda.GetColor(3)));
    }

    [Fact]
    public void TextosVemDoRecurso()
    {
        Assert.Equal("Produto 2", StringsLiquido.Produto2);
        // The "{2}" placeholder means this content is formatted with at least three arguments.
        Assert.Contains("{2}", StringsLiquido.VazaoForaLimiteMinConteudo);
    }
}
